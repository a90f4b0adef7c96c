/*
 * Provides a dialog with three home actions. Go Home and Set Home are single calls on the App
 * instance. Find Home sends a search command and then waits up to 50 seconds for a status event
 * whose text contains 'H'. Status events can arrive on another thread, so a counter guarded by
 * findHomeSync_ lets the search tell a home status that came after the command from an older one.
 * Success, timeout, send failure and disconnect all run on the UI thread and clear the pending and
 * waiting flags, and closing the form unsubscribes and stops the timer.
 */
using System;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    public partial class HomeEvent : Form
    {
        /// <summary>
        /// How long Find Home waits for a home status after the command is sent before reporting a
        /// timeout.
        /// </summary>
        private const int FindHomeTimeoutSeconds = 50;
        private readonly object findHomeSync_ = new object();
        private readonly Timer findHomeTimer_;
        /// <summary>
        /// Counts every EVT_STATUS event; it is compared against findHomeStartSequence_ to ignore
        /// statuses from before the search began.
        /// </summary>
        private long statusSequence_;
        private long findHomeStartSequence_;
        /// <summary>
        /// The sequence number of the latest status containing 'H', recorded even before waiting
        /// starts, so a reply that comes during SearchHome is not missed.
        /// </summary>
        private long findHomeLastHomeSequence_;
        /// <summary>
        /// True only while SearchHome is being sent. Together with findHomeWaiting_ it blocks a
        /// second search and marks a search as active for failure handling.
        /// </summary>
        private bool findHomeCommandPending_;
        private bool findHomeWaiting_;
        private DateTime findHomeDeadlineUtc_;

        /// <summary>
        /// Subscribes to impl.evt only when App.Get returns an instance; otherwise no status events
        /// reach the form and Find Home can finish only by timeout.
        /// </summary>
        public HomeEvent()
        {
            InitializeComponent();
            ShowIcon = false;

            Impl impl = App.Get();
            // A Windows Forms timer that ticks on the UI thread every 200 ms; it only checks the
            // deadline, and success is driven by events.
            findHomeTimer_ = new Timer { Interval = 200 };
            findHomeTimer_.Tick += findHomeTimer_Tick;
            this.FormClosed += HomeEvent_FormClosed;

            if (impl != null)
            {
                impl.evt += new Impl.EvtHandler(ImplEventHandler);
            }
            if (ThemeManager.CurrentTheme == ThemeMode.Night)
            {
                ThemeManager.ApplyTheme(this);
            }
            if (GUtil.local)
            {
                this.Text = GUtil.fromid("homeevent");
                this.bt_GoHome.Text = GUtil.fromid("gohome");
                this.bt_SetHome.Text = GUtil.fromid("sethome");
                this.bt_FindHome.Text = GUtil.fromid("findhome");
            }
        }

        private void HomeEvent_Load(object sender, EventArgs e)
        {
        }

        private void buttonGoHome_Click(object sender, EventArgs e)
        {
            App.Get().GoHome();
            this.Close();
        }

        private void buttonFindHome_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, GUtil.fromid("findhomemegshw"), GUtil.fromid("findhometip"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                StartFindHome();
            }
        }

        /// <summary>
        /// Example: statusSequence_ is 10 when the search starts. If status 11 containing 'H'
        /// arrives while SearchHome runs, the handler stores 11 but does not complete because
        /// waiting is still false. The check after the send sees 11 &gt; 10 and completes at once.
        /// </summary>
        private void StartFindHome()
        {
            bool alreadyAtHome;
            lock (findHomeSync_)
            {
                if (findHomeCommandPending_ || findHomeWaiting_)
                {
                    return;
                }

                findHomeCommandPending_ = true;
                findHomeStartSequence_ = statusSequence_;
                findHomeLastHomeSequence_ = 0;
            }

            bt_FindHome.Enabled = false;
            try
            {
                App.Get().SearchHome();
            }
            catch
            {
                // The pending flag is still set, so ShowFindHomeFailure treats the search as
                // active, re-enables the button and shows the message.
                ShowFindHomeFailure("findhomesendfailed", MessageBoxIcon.Hand);
                return;
            }

            lock (findHomeSync_)
            {
                findHomeCommandPending_ = false;
                findHomeWaiting_ = true;
                findHomeDeadlineUtc_ = DateTime.UtcNow.AddSeconds(FindHomeTimeoutSeconds);
                alreadyAtHome = findHomeLastHomeSequence_ > findHomeStartSequence_;
            }

            if (alreadyAtHome)
            {
                CompleteFindHomeSuccess();
            }
            else
            {
                findHomeTimer_.Start();
            }
        }

        /// <summary>
        /// Raised by Impl, possibly off the UI thread. Completion is requested only when a waiting
        /// search exists, and CompleteFindHomeSuccess itself guards against running twice.
        /// </summary>
        private void ImplEventHandler(eCMD evt, string str)
        {
            if (evt == eCMD.EVT_STATUS)
            {
                bool shouldComplete;
                lock (findHomeSync_)
                {
                    statusSequence_++;
                    // A status counts as home only if its text contains the character 'H' and it
                    // came after the sequence captured when the search started.
                    shouldComplete = !string.IsNullOrEmpty(str) &&
                        str.IndexOf('H') >= 0 &&
                        statusSequence_ > findHomeStartSequence_;
                    if (shouldComplete)
                    {
                        findHomeLastHomeSequence_ = statusSequence_;
                        shouldComplete = findHomeWaiting_;
                    }
                }
                if (shouldComplete)
                {
                    InvokeOnUiThread(new Action(CompleteFindHomeSuccess));
                }
            }
            else if (evt == eCMD.EVT_CONNECT && str == "0")
            {
                // A connect event with "0" closes the dialog, cancelling any search in progress.
                InvokeOnUiThread(new Action(CloseForDisconnect));
            }
        }

        /// <summary>
        /// Reports a timeout only while still waiting; after success or failure the flag is false
        /// and ticks do nothing until the timer stops.
        /// </summary>
        private void findHomeTimer_Tick(object sender, EventArgs e)
        {
            bool timedOut;
            lock (findHomeSync_)
            {
                timedOut = findHomeWaiting_ && DateTime.UtcNow >= findHomeDeadlineUtc_;
            }
            if (timedOut)
            {
                ShowFindHomeFailure("findhometimeout", MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clearing findHomeWaiting_ under the lock lets only the first caller continue when the
        /// event handler and StartFindHome both report success.
        /// </summary>
        private void CompleteFindHomeSuccess()
        {
            if (this.InvokeRequired)
            {
                InvokeOnUiThread(new Action(CompleteFindHomeSuccess));
                return;
            }

            lock (findHomeSync_)
            {
                if (!findHomeWaiting_)
                {
                    return;
                }
                findHomeWaiting_ = false;
            }

            findHomeTimer_.Stop();
            GUtil.MsgBox(this, "findhomesuccess", MessageBoxIcon.Information);
            if (!IsDisposed)
            {
                Close();
            }
        }

        /// <summary>
        /// The active check stops a second message, for example a timeout arriving after success,
        /// because whichever path runs first clears both flags.
        /// </summary>
        private void ShowFindHomeFailure(string messageId, MessageBoxIcon icon)
        {
            if (this.InvokeRequired)
            {
                InvokeOnUiThread(() => ShowFindHomeFailure(messageId, icon));
                return;
            }

            bool active;
            lock (findHomeSync_)
            {
                active = findHomeCommandPending_ || findHomeWaiting_;
                findHomeCommandPending_ = false;
                findHomeWaiting_ = false;
            }
            if (!active)
            {
                return;
            }

            findHomeTimer_.Stop();
            bt_FindHome.Enabled = true;
            GUtil.MsgBox(this, messageId, icon);
        }

        private void CloseForDisconnect()
        {
            if (this.InvokeRequired)
            {
                InvokeOnUiThread(new Action(CloseForDisconnect));
                return;
            }

            findHomeTimer_.Stop();
            lock (findHomeSync_)
            {
                findHomeCommandPending_ = false;
                findHomeWaiting_ = false;
            }
            if (!IsDisposed)
            {
                Close();
            }
        }

        /// <summary>
        /// BeginInvoke queues the action without blocking the event thread. If the window handle is
        /// gone, the InvalidOperationException is swallowed and the action is dropped.
        /// </summary>
        private void InvokeOnUiThread(Action action)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            try
            {
                if (this.InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Removing a new delegate for the same target and method unsubscribes the one added in the
        /// constructor; clearing the flags turns any queued completion or failure into a no-op.
        /// </summary>
        private void HomeEvent_FormClosed(object sender, FormClosedEventArgs e)
        {
            findHomeTimer_.Stop();
            findHomeTimer_.Tick -= findHomeTimer_Tick;

            Impl impl = App.Get();
            if (impl != null)
            {
                impl.evt -= new Impl.EvtHandler(ImplEventHandler);
            }

            lock (findHomeSync_)
            {
                findHomeCommandPending_ = false;
                findHomeWaiting_ = false;
            }
        }

        /// <summary>
        /// SetHome returns text; "1" reports success and closes, "0" warns and keeps the form open,
        /// and any other result shows nothing.
        /// </summary>
        private void buttonSetHome_Click(object sender, EventArgs e)
        {
            string result = App.Get().SetHome();
            if (result == "1")
            {
                MessageBox.Show(this, GUtil.fromid("sets"), GUtil.fromid("info"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                this.Close();
            }
            else if (result == "0")
            {
                MessageBox.Show(this, GUtil.fromid("setf"), GUtil.fromid("warn"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
