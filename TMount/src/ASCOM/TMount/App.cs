/*
 * Runs a single-instance Windows Forms app that answers IMount calls over a named pipe. Main takes
 * a named mutex. A second copy only brings the first copy's window forward. The owner starts a
 * watchdog thread, a thread that builds one shared Impl and accepts pipe clients in a loop, and
 * the main form. A UI timer and the watchdog share two flags, so a stalled UI thread ends the
 * process, and closing the form stops the loop and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    public static class App
    {
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;
        /// <summary>
        /// Built on the connection thread and returned by Get to every pipe server, so all clients
        /// share one instance.
        /// </summary>
        private static Impl _impl = null;
        private static Mutex _mutex = null;
        private static Main _mainForm = null;

        internal static Impl Get()
        {
            return _impl;
        }

        private static CancellationTokenSource cts_ = null;

        private static async Task AcceptConnection()
        {
            var serializer = new NetJsonPipeSerializer();
            // The handler factory reads _impl through Get, so each client on this fixed pipe name
            // talks to the same Impl.
            var pipe = new PipeServer<IMount>(serializer, "{3D85989C-76E2-4EF9-AF8B-F241D894A8A2}", () => Get());
            await pipe.WaitForConnectionAsync(cts_.Token).ConfigureAwait(false);
            // This is not awaited, so the method returns once a client connects and the loop can
            // open the next server; this one lives until the client closes its end.
            pipe.WaitForRemotePipeCloseAsync().ContinueWith(_ => pipe.Dispose());
        }

        /// <summary>
        /// Each pass waits for one client. Cancelling cts_ makes the pending wait throw
        /// OperationCanceledException, which is swallowed so the while check ends the loop.
        /// </summary>
        private static async void ListenConnection()
        {
            while (!cts_.IsCancellationRequested)
            {
                try
                {
                    await AcceptConnection().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        static bool _isUiReady = false;
        /// <summary>
        /// The UI timer sets this every 3 s and the watchdog clears it every 10 s. A check that
        /// finds it still false means no tick ran for a whole period.
        /// </summary>
        static bool _isWatchAlive = true;

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // createdNew is true only when this process created and now owns the mutex; any later
            // copy takes the else branch and only activates the first window.
            _mutex = new Mutex(true, "{6F715323-302A-4246-B42F-45A705EC5FC5}", out createdNew);
            if (createdNew)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                //Guard thread
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(10000);
                        // Until the timer is running the watchdog does nothing, so slow startup
                        // cannot trip it. Since 3 s is shorter than 10 s, a responsive UI thread
                        // sets the flag between any two checks.
                        if (_isUiReady)
                        {
                            if (!_isWatchAlive)
                            {
                                Environment.Exit(1);
                            }
                            _isWatchAlive = false;
                        }
                    }
                })
                { IsBackground = true }.Start();

                //Enable connection thread
                cts_ = new CancellationTokenSource();
                var th = new Thread(() =>
                {
                    try
                    {
                        // _impl is assigned before the first pipe server exists. An exception here
                        // is swallowed and the thread ends without listening.
                        _impl = new Impl();
                        ListenConnection();
                    }
                    catch
                    {
                    }
                });
                th.Start();

                _mainForm = new Main();
                _mainForm.TopMost = true;
                _mainForm.Show();

                //Guard timer
                var watchTimer = new System.Windows.Forms.Timer
                {
                    Interval = 3000
                };
                watchTimer.Tick += (s, e) =>
                {
                    _isWatchAlive = true;
                };
                watchTimer.Start();

                // The timer has started, so the watchdog may begin checking.
                _isUiReady = true;
                Application.Run(_mainForm);

                // After the form closes, the accept loop is stopped and the connection thread
                // joined before the mutex is released.
                cts_.Cancel();
                th.Join();

                _mutex.ReleaseMutex();
                Environment.Exit(0);
            }
            else
            {
                ActivateExistingWindow();
            }
        }

        /// <summary>
        /// Uses the first other process with this name that has a main window, restoring and
        /// foregrounding it.
        /// </summary>
        private static void ActivateExistingWindow()
        {
            var currentProcess = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id)
                {
                    IntPtr hWnd = process.MainWindowHandle;
                    if (hWnd == IntPtr.Zero)
                    {
                        // A matching process with no main window yet (still starting or hidden)
                        // is passed over, and the search goes on.
                        continue;
                    }
                    // 激活已存在实例
                    ShowWindowAsync(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    return;
                }
            }
        }

        private static bool CheckAdminAuthority()
        {
            var current = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(current);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// If not already an administrator, relaunches this executable through the shell with the
        /// runas verb and then exits whether or not the relaunch started.
        /// </summary>
        private static void RequestAdminAuthority()
        {
            if (CheckAdminAuthority())
            {
                return;
            }

            var p = new System.Diagnostics.ProcessStartInfo();
            p.UseShellExecute = true;
            p.WorkingDirectory = Environment.CurrentDirectory;
            p.FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            p.Verb = "runas";
            try
            {
                System.Diagnostics.Process.Start(p);
            }
            catch
            {
                System.Console.WriteLine("The program exits without granting administrator privileges.");
            }
            Environment.Exit(0);
        }
    }
}
