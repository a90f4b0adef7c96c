using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ASCOM.TMount;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// The main window: start, connect and disconnect, status, theme and log.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, but TestApp.Start only launches the app on
        /// its first call and returns at once after that.
        /// </summary>
        public MainWindowTests()
        {
            TestApp.Start();
        }

        /// <summary>
        /// Also joins the last status loop, so an old loop cannot touch the next test's connection.
        /// </summary>
        public void Dispose()
        {
            TestApp.Disconnect();
        }

        [Fact]
        public void StartShowsOneWindowAndServesTheMountOverThePipe()
        {
            Assert.Equal(1, TestApp.Ui(() => Application.OpenForms.OfType<Main>().Count()));
            Assert.Contains(svnrev.ver, TestApp.Ui(() => TestApp.Window.Text));
            // A client on the pipe the app serves. IsConnected is false because nothing has
            // connected the mount yet in this test.
            using (var pipe = new PipeClient<IMount>(new NetJsonPipeSerializer(), "{3D85989C-76E2-4EF9-AF8B-F241D894A8A2}"))
            {
                // The 5000 ms token makes the test fail, rather than hang, if no server answers.
                pipe.ConnectAsync(new System.Threading.CancellationTokenSource(5000).Token).Wait();
                Assert.False(pipe.InvokeAsync<IMount, bool>(im => im.IsConnected()).Result);
            }
        }

        [Fact]
        public void NetworkConnectShowsStatusAndDisconnectClearsIt()
        {
            TestApp.ConnectNetwork();
            Button connect = TestApp.Find<Button>(TestApp.Window, "btnConnect");
            Label status = TestApp.Find<Label>(TestApp.Window, "lbStatus");
            // The label is filled in asynchronously after connecting, so the test polls instead of
            // checking once.
            TestApp.WaitUntil(() => TestApp.Ui(() => status.Text).Contains("N"));
            Assert.Equal("Disconnect", TestApp.Ui(() => connect.Text));
            Assert.True(TestApp.Ui(() => TestApp.Find<Button>(TestApp.Window, "btnPark").Enabled));

            // The same button toggles, so a second click while connected disconnects.
            TestApp.Click(TestApp.Window, "btnConnect");
            TestApp.WaitUntil(() => !TestApp.Impl.IsConnected());
            Assert.Equal("Connect", TestApp.Ui(() => connect.Text));
            Assert.False(TestApp.Ui(() => TestApp.Find<Button>(TestApp.Window, "btnSetup").Enabled));
        }

        [Fact]
        public void ConnectErrorIsShownForAnEmptyAddressAndForNoAnswer()
        {
            TestApp.Ui(() => TestApp.Find<RadioButton>(TestApp.Window, "rbNetWork").Checked = true);
            foreach (string address in new[] { "", "127.0.0.6" })
            {
                TestApp.Ui(() => TestApp.Window.textNetWork.Text = address);
                // Queued rather than invoked, because the modal error box would otherwise block
                // the UI call until someone answered it.
                TestApp.Click(TestApp.Window, "btnConnect");
                Assert.Contains("Failed to open network socket.", TestApp.AnswerMessageBox());
                Assert.False(Main._isConnected);
            }
        }

        [Fact]
        public void SerialConnectReportsThePortThatCannotOpen()
        {
            TestApp.Ui(() =>
            {
                TestApp.Find<RadioButton>(TestApp.Window, "rbSerial").Checked = true;
                TestApp.Find<ComboBox>(TestApp.Window, "comboComPort").Text = "COM250";
            });
            TestApp.Click(TestApp.Window, "btnConnect");
            Assert.Contains("Failed to open COM port (COM250)", TestApp.AnswerMessageBox());
            // A failed open still leaves the chosen interface at Serial.
            Assert.Equal(Main.eINTERFACE.Serial, Main._eINTERFACE);
        }

        [Fact]
        public void LostMountEndsInAMessageAndADisconnectedWindow()
        {
            TestApp.ConnectNetwork();
            TestApp.Mount.Stop();
            try
            {
                Assert.Contains(GUtil.fromid("badconerror"), TestApp.AnswerMessageBox(timeoutMs: 30000));
                TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<Button>(TestApp.Window, "btnConnect").Text) == "Connect");
                Assert.False(TestApp.Impl.IsConnected());
            }
            finally
            {
                // Restarted so the rest of this test and later tests can connect again.
                TestApp.StartMount();
            }

            // a link lost while the window's flag is already down still ends the status loop
            TestApp.ConnectNetwork();
            // The thread is taken before the flag is cleared, so Join below waits on the loop that
            // was running.
            Thread loop = TestApp.Impl.thrdLoop_;
            Main._isConnected = false;
            TestApp.Mount.Stop();
            try
            {
                // True only if the loop thread ended within 30 s.
                Assert.True(loop.Join(30000));
            }
            finally
            {
                TestApp.StartMount();
            }
        }

        /// <summary>
        /// The mount's link as a slow line: records what Impl writes and hands each queued part of
        /// a reply over 100 ms after the one before.
        /// </summary>
        private class SlowLink : Iface
        {
            /// <summary>
            /// Each line Impl sends, in order.
            /// </summary>
            public readonly List<string> Written = new List<string>();
            public readonly Queue<string> Parts = new Queue<string>();
            /// <summary>
            /// The tick count from which the next part may be read. It starts at now, so the first
            /// part is ready at once.
            /// </summary>
            private int due_ = Environment.TickCount;

            public bool IsOpen { get { return true; } }

            /// <summary>
            /// The subtraction form keeps working when TickCount wraps. After "nN" is read at time
            /// t, this returns 0 until t+100, then 3 for "pH#".
            /// </summary>
            public int BytesToRead { get { return Parts.Count > 0 && Environment.TickCount - due_ >= 0 ? Parts.Peek().Length : 0; } }

            /// <summary>
            /// Hands over the whole next part and pushes the next one 100 ms later.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                byte[] part = Encoding.ASCII.GetBytes(Parts.Dequeue());
                Array.Copy(part, 0, buffer, offset, part.Length);
                due_ = Environment.TickCount + 100;
                return part.Length;
            }

            public void WriteLine(string text) { Written.Add(text); }
            public void Open(Config cfg) { }
            public void Close() { }
            public void FlushInBuffer() { }
        }

        [Fact]
        public void SplitRepliesAreJoinedAndRatesAreSentAsTheMountReadsThem()
        {
            SlowLink link = new SlowLink();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            TestApp.Impl.iface_ = link;
            try
            {
                // One reply split in two parts 100 ms apart. GetStatus must wait for the second
                // part and join both into "nNpH#".
                link.Parts.Enqueue("nN");
                link.Parts.Enqueue("pH#");
                Assert.Equal("nNpH#", TestApp.Impl.GetStatus());

                // de-DE writes 1.5 as "1,5". The expected ":TC0001.50#" shows that the rate is
                // formatted with a point whatever the culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // The reply SetTrackRate reads after it writes.
                link.Parts.Enqueue("1#");
                Assert.True(TestApp.Impl.SetTrackRate(1.5));
                TestApp.Impl.SetDeclinationRate(0);
                // SetTrackRate writes ":GU#" before the rate, and SetDeclinationRate(0) adds no
                // line at all.
                Assert.Equal(new[] { ":GU#", ":TC0001.50#" }, link.Written);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                // Culture and link are restored because the thread and Impl are shared with the
                // other tests.
                TestApp.Impl.iface_ = null;
            }
        }

        [Fact]
        public void StatusShowsTrackingPositionAndFirmwareAndErrorsArePopped()
        {
            TestApp.ConnectNetwork();
            TestApp.Impl.SetTracking(true);
            TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<Label>(TestApp.Window, "lbTracking").Text) == "Tracking: On");
            TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<Label>(TestApp.Window, "lbPosition").Text).StartsWith("RA "));
            Assert.Contains("_VERSION", TestApp.Ui(() => TestApp.Find<Label>(TestApp.Window, "lbVersion").Text));

            // An error event must surface as a message box carrying its text.
            TestApp.Impl.FireEvent(eCMD.EVT_ERROR, "mount said no");
            Assert.Contains("mount said no", TestApp.AnswerMessageBox());
        }

        [Fact]
        public void NightThemeRecoloursEveryWindowAndDayRestoresIt()
        {
            CheckBox night = TestApp.Find<CheckBox>(TestApp.Window, "chkNight");
            // Opened before the switch, to check that windows already open are recoloured.
            // ParkEvent below is created afterwards, to check that new windows pick up the theme.
            Setup setup = TestApp.Ui(() => { Setup open = new Setup(); open.Show(TestApp.Window); return open; });
            try
            {
                TestApp.Ui(() => night.Checked = true);
                Assert.Equal(ThemeColors.NightFormBack, TestApp.Ui(() => TestApp.Window.BackColor));
                Assert.Equal(ThemeColors.NightFormBack, TestApp.Ui(() => setup.BackColor));
                Assert.Equal(ThemeColors.NightButtonBack, TestApp.Ui(() => TestApp.Find<Button>(TestApp.Window, "btnConnect").BackColor));
                using (var park = TestApp.Ui(() => new ParkEvent()))
                {
                    Assert.Equal(ThemeColors.NightFormBack, TestApp.Ui(() => park.BackColor));
                }
            }
            finally
            {
                // Back to day in a finally block, so later tests never start in night colours.
                TestApp.Ui(() => night.Checked = false);
            }
            Assert.Equal(ThemeColors.DayFormBack, TestApp.Ui(() => setup.BackColor));
            TestApp.Ui(() => setup.Close());
            Assert.Equal(ThemeColors.DayFormBack, TestApp.Ui(() => TestApp.Window.BackColor));
            Assert.Equal(ThemeColors.DayText, TestApp.Ui(() => TestApp.Find<Label>(TestApp.Window, "lbStatus").ForeColor));
        }

        [Fact]
        public void SaveLogWritesTheActionsIntoANewFile()
        {
            CheckBox saveLog = TestApp.Find<CheckBox>(TestApp.Window, "chkSaveLog");
            TestApp.ConnectNetwork();
            try
            {
                TestApp.Ui(() => saveLog.Checked = true);
                TestApp.Impl.GoHome();
                // The log file must land in the log folder TestApp points at its own test
                // directory.
                Assert.StartsWith(Impl._logDir, Impl._logFile);
                // Saving starts with the checkbox, and GoHome is then written as "Go Home".
                Assert.Contains("Go Home", File.ReadAllText(Impl._logFile));
            }
            finally
            {
                TestApp.Ui(() => saveLog.Checked = false);
            }
        }
    }
}
