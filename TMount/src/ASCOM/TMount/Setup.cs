/*
 * Shows the mount's date, time, time zone, latitude and longitude in read-only boxes while the
 * window is open. Load publishes Instance, tells Impl the window is open and starts a background
 * loop. The loop reads five strings through App.Get() off the UI thread and posts them to
 * ShowValues with BeginInvoke. FormClosed clears IsFreshUI_, waits for the loop, then undoes the
 * Load steps.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    /// <summary>
    /// Setup window: while it is open, FreshUiThrd_ queries the mount about once a second and shows
    /// its local date and time, time zone and site. A firmware upgrade stops that thread by
    /// clearing IsFreshUI_.
    /// </summary>
    public class Setup : Form
    {
        /// <summary>
        /// The open Setup window, or null while none is open.
        /// </summary>
        public static Setup Instance;

        // query thread and its loop flag
        public Thread FreshUiThrd_;
        /// <summary>
        /// Volatile so the loop thread sees a clear made on another thread rather than a cached
        /// true.
        /// </summary>
        public volatile bool IsFreshUI_;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lbDate;
        private System.Windows.Forms.Label lbTime;
        private System.Windows.Forms.Label lbTimeZone;
        private System.Windows.Forms.Label lbLatitude;
        private System.Windows.Forms.Label lbLongitude;
        private NightTextBox textDate;
        private NightTextBox textTime;
        private NightTextBox textTimeZone;
        private NightTextBox textLatitude;
        private NightTextBox textLongitude;

        public Setup()
        {
            InitializeComponent();
            ShowIcon = false;
            if (ThemeManager.CurrentTheme == ThemeMode.Night)
            {
                ThemeManager.ApplyTheme(this);
            }
            this.Load += Setup_Load;
            this.FormClosed += Setup_FormClosed;
        }

        private void Setup_Load(object sender, EventArgs e)
        {
            Instance = this;
            // Impl slows its position polling while this window queries the mount.
            App.Get().SetSetupOpen(true);
            IsFreshUI_ = true;
            FreshUiThrd_ = new Thread(FreshUI) { IsBackground = true };
            FreshUiThrd_.Start();
        }

        private void FreshUI()
        {
            while (IsFreshUI_)
            {
                Impl impl = App.Get();
                // These reads can be slow, which is why they run off the UI thread; their order
                // must match the boxes array in ShowValues.
                string[] values =
                {
                    impl.GetDate(), impl.GetTime(), impl.GetTimeZone(), impl.GetLati(), impl.GetLongi()
                };
                // Checked again after the slow reads so values fetched after a close request are
                // not posted to a closing window.
                if (!IsFreshUI_)
                {
                    break;
                }
                try
                {
                    // BeginInvoke does not wait, so this thread never blocks on the UI thread
                    // while FormClosed waits for it in Join.
                    BeginInvoke(new Action(() => ShowValues(values)));
                }
                catch (InvalidOperationException)
                {
                    // the window is closing
                    break;
                }
                // One query a second, in short steps so that clearing IsFreshUI_ ends the thread
                // at once.
                for (int i = 0; i < 10 && IsFreshUI_; i++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private void ShowValues(string[] values)
        {
            // A posted call can still run after the form is disposed.
            if (IsDisposed)
            {
                return;
            }
            NightTextBox[] boxes = { textDate, textTime, textTimeZone, textLatitude, textLongitude };
            for (int i = 0; i < boxes.Length; i++)
            {
                // For example, "12:30:05#" is shown as "12:30:05".
                boxes[i].Text = values[i].TrimEnd('#');
            }
        }

        private void Setup_FormClosed(object sender, FormClosedEventArgs e)
        {
            IsFreshUI_ = false;
            Thread thread = FreshUiThrd_;
            if (thread != null)
            {
                // The loop notices the flag within about 100 ms, but a read already under way must
                // finish first; after 3000 ms Join gives up and the background thread ends on its
                // own.
                thread.Join(3000);
                FreshUiThrd_ = null;
            }
            App.Get().SetSetupOpen(false);
            Instance = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lbDate = new System.Windows.Forms.Label();
            this.lbTime = new System.Windows.Forms.Label();
            this.lbTimeZone = new System.Windows.Forms.Label();
            this.lbLatitude = new System.Windows.Forms.Label();
            this.lbLongitude = new System.Windows.Forms.Label();
            this.textDate = new ASCOM.TMount.NightTextBox();
            this.textTime = new ASCOM.TMount.NightTextBox();
            this.textTimeZone = new ASCOM.TMount.NightTextBox();
            this.textLatitude = new ASCOM.TMount.NightTextBox();
            this.textLongitude = new ASCOM.TMount.NightTextBox();
            this.SuspendLayout();

            Label[] labels = { lbDate, lbTime, lbTimeZone, lbLatitude, lbLongitude };
            NightTextBox[] boxes = { textDate, textTime, textTimeZone, textLatitude, textLongitude };
            string[] names = { "Date", "Time", "TimeZone", "Latitude", "Longitude" };
            string[] texts = { "Date", "Time", "Time Zone", "Latitude", "Longitude" };
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i].AutoSize = true;
                labels[i].Location = new System.Drawing.Point(20, 24 + i * 36);
                labels[i].Name = "lb" + names[i];
                labels[i].TabIndex = i * 2;
                labels[i].Text = texts[i];

                boxes[i].Location = new System.Drawing.Point(130, 18 + i * 36);
                boxes[i].Name = "text" + names[i];
                boxes[i].ReadOnly = true;
                boxes[i].Size = new System.Drawing.Size(180, 26);
                boxes[i].TabIndex = i * 2 + 1;
                this.Controls.Add(labels[i]);
                this.Controls.Add(boxes[i]);
            }

            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(340, 200);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Setup";
            this.Text = "Setup";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
