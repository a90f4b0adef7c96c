using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ASCOM.TMount;

// The program's state is static (one Impl, one main window), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TMount.Tests
{
    /// <summary>
    /// TMount as a user starts it, inside the test process: App.Main on its own thread (main
    /// window, Impl, pipe server), and the mount stand-in on 127.0.0.5:8080 (IWifi always dials
    /// port 8080; a loopback address of its own keeps it apart from a mount stand-in started by
    /// hand). Settings and logs go to a folder of the test run.
    /// </summary>
    internal static class TestApp
    {
        public const string MountAddress = "127.0.0.5";
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "tmount-tests-" + Process.GetCurrentProcess().Id);
        public static MountSimulator.MountSimulator Mount;
        private static readonly object lock_ = new object();
        private static bool started_;

        public static Main Window { get { Start(); return Main.Instance; } }

        public static Impl Impl { get { Start(); return App.Get(); } }

        public static void Start()
        {
            lock (lock_)
            {
                if (started_)
                {
                    return;
                }
                started_ = true;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
                Impl._logDir = Path.Combine(Home, "logs");
                StartMount();
                MethodInfo main = typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
                WaitUntil(() => Main.Instance != null && Main._mainInitialize && App.Get() != null, 30000);
            }
        }

        public static void StartMount()
        {
            Mount = new MountSimulator.MountSimulator(IPAddress.Parse(MountAddress), 8080);
            Mount.Start();
        }

        public static T Ui<T>(Func<T> f)
        {
            return (T)Window.Invoke(f);
        }

        public static void Ui(Action a)
        {
            Window.Invoke(a);
        }

        /// <summary>
        /// Queues a click on the UI thread without waiting, for clicks that open a modal window.
        /// </summary>
        public static void Click(Control parent, string name)
        {
            Window.BeginInvoke(new Action(() => Find<Button>(parent, name).PerformClick()));
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for an open, visible window of type T.
        /// </summary>
        public static T WaitForm<T>(int timeoutMs = 15000) where T : Form
        {
            T form = null;
            WaitUntil(() => (form = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && !f.IsDisposed))) != null, timeoutMs);
            return form;
        }

        /// <summary>
        /// Waits for a message box, presses its button that reads buttonText, and returns the
        /// message it showed.
        /// </summary>
        public static string AnswerMessageBox(string buttonText = "OK", int timeoutMs = 15000)
        {
            Form box = null;
            WaitUntil(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible))) != null, timeoutMs);
            return Ui(() =>
            {
                string text = string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)));
                Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == buttonText);
                if (button != null)
                {
                    button.PerformClick();
                }
                else
                {
                    box.Close();
                }
                return text;
            });
        }

        /// <summary>
        /// Connects over the network from the main window, as a user does.
        /// </summary>
        public static void ConnectNetwork()
        {
            Ui(() =>
            {
                Find<RadioButton>(Window, "rbNetWork").Checked = true;
                Window.textNetWork.Text = MountAddress;
            });
            if (!Impl.IsConnected())
            {
                Click(Window, "btnConnect");
            }
            WaitConnected();
        }

        private static Thread statusLoop_;

        /// <summary>
        /// Waits for the connection and keeps its status loop, which Disconnect waits out.
        /// </summary>
        public static void WaitConnected()
        {
            WaitUntil(() => Impl.IsConnected() && Main._isConnected && Impl.thrdLoop_ != null);
            statusLoop_ = Impl.thrdLoop_;
        }

        public static void Disconnect()
        {
            if (Impl.IsConnected())
            {
                Impl.Connect(false, false);
            }
            WaitUntil(() => !Main._isConnected);
            // Disconnect waits only 100 ms for the status loop; one still in its pause would run on
            // into the next test's connection.
            if (statusLoop_ != null)
            {
                statusLoop_.Join(10000);
                statusLoop_ = null;
            }
        }
    }
}
