using System;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    /// <summary>
    /// The two UI timers behind the search dialog's status label: one drives the dots of
    /// "State:scanning…", the other those of "State:connecting…". Both are
    /// System.Windows.Forms.Timer, so their ticks run on the UI thread that created this object,
    /// and start and stop must be called from that thread.
    /// </summary>
    public class BluetoothThread
    {
        /// <summary>
        /// Time between two animation steps, in milliseconds.
        /// </summary>
        private const int Interval = 400;

        private readonly Timer scanTimer_;
        private readonly Timer connectTimer_;

        /// <summary>
        /// The handler currently attached to each timer, or null. It is removed before another is
        /// added, so starting a timer again never makes its handler run twice per tick.
        /// </summary>
        private EventHandler scanHandler_;
        private EventHandler connectHandler_;

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothThread" /> class with both timers
        /// stopped.
        /// </summary>
        public BluetoothThread()
        {
            this.scanTimer_ = new Timer();
            this.scanTimer_.Interval = Interval;
            this.connectTimer_ = new Timer();
            this.connectTimer_.Interval = Interval;
        }

        /// <summary>
        /// Starts (or restarts) the scanning animation timer with the given tick handler.
        /// </summary>
        /// <param name="handler">called on every tick</param>
        public void startScanTimer(EventHandler handler)
        {
            Start(this.scanTimer_, ref this.scanHandler_, handler);
        }

        /// <summary>
        /// Stops the scanning animation timer and detaches its handler. Does nothing when it is
        /// not running.
        /// </summary>
        public void stopScanTimer()
        {
            Stop(this.scanTimer_, ref this.scanHandler_);
        }

        /// <summary>
        /// Starts (or restarts) the connecting animation timer with the given tick handler.
        /// </summary>
        /// <param name="handler">called on every tick</param>
        public void startConnectTimer(EventHandler handler)
        {
            Start(this.connectTimer_, ref this.connectHandler_, handler);
        }

        /// <summary>
        /// Stops the connecting animation timer and detaches its handler. Does nothing when it is
        /// not running.
        /// </summary>
        public void stopConnectTimer()
        {
            Stop(this.connectTimer_, ref this.connectHandler_);
        }

        private static void Start(Timer timer, ref EventHandler current, EventHandler handler)
        {
            if (current != null)
            {
                timer.Tick -= current;
            }

            current = handler;
            if (handler != null)
            {
                timer.Tick += handler;
            }

            timer.Start();
        }

        private static void Stop(Timer timer, ref EventHandler current)
        {
            timer.Stop();
            if (current != null)
            {
                timer.Tick -= current;
                current = null;
            }
        }
    }
}
