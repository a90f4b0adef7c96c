/*
 * Runs the firmware update window against a python3 http.server bound to the mount's address on
 * port 8000, and against the test mount's bootloader. Serve starts the server over a chosen root,
 * points UpdateEvent's static firmware URLs at its SH20 folder and waits until the index
 * downloads. Only then does a test connect and open the window, which is used once it no longer
 * blocks closing. Dispose kills the server if it is still running, then disconnects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ASCOM.TMount;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// The firmware window against the firmware-server stand-in (python3's http.server on
    /// loopback) and the mount stand-in's bootloader.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// The server process started by Serve; it stays null until Serve runs and is killed in
        /// Dispose.
        /// </summary>
        private Process server_;

        public FirmwareTests()
        {
            TestApp.Start();
        }

        public void Dispose()
        {
            if (server_ != null && !server_.HasExited)
            {
                server_.Kill();
            }
            TestApp.Disconnect();
        }

        /// <summary>
        /// Walks up from the test binary folder until a parent holds stubs/firmware.
        /// </summary>
        private static string StubsDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "firmware")))
            {
                // A trailing '/' is trimmed first, or GetDirectoryName would return the same
                // folder instead of its parent.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir, "stubs");
        }

        /// <summary>
        /// Serves root over loopback and points the firmware window at its SH20 folder.
        /// </summary>
        private void Serve(string root)
        {
            // Serves root on port 8000 at the mount's address; output is redirected so the server
            // does not write into the test run's console.
            server_ = Process.Start(new ProcessStartInfo("python3", "-m http.server 8000 --bind " + TestApp.MountAddress + " --directory \"" + root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            UpdateEvent._firmwareInternalUrl = "http://" + TestApp.MountAddress + ":8000/firmware/mount/SH20/";
            // Both URLs point at the same server, so either lookup reaches it.
            UpdateEvent._firmwareExternalUrl = UpdateEvent._firmwareInternalUrl;
            // Polls until the index file downloads with content, since the server needs a moment
            // to start listening; a WebException only means not yet.
            TestApp.WaitUntil(() =>
            {
                try
                {
                    using (var client = new System.Net.WebClient())
                    {
                        return client.DownloadString(UpdateEvent._firmwareInternalUrl + "SH20.json").Length > 0;
                    }
                }
                catch (System.Net.WebException)
                {
                    return false;
                }
            });
        }

        private static UpdateEvent OpenFirmware()
        {
            TestApp.Click(TestApp.Window, "btnFirmware");
            UpdateEvent update = TestApp.WaitForm<UpdateEvent>();
            // The window is used only after IsCloseBlocked clears, waiting up to 30 seconds.
            TestApp.WaitUntil(() => !TestApp.Ui(() => update.IsCloseBlocked), 30000);
            return update;
        }

        private static string Text(Control parent, string name)
        {
            return TestApp.Ui(() => TestApp.Find<Control>(parent, name).Text);
        }

        private static bool Enabled(Control parent, string name)
        {
            return TestApp.Ui(() => TestApp.Find<Control>(parent, name).Enabled);
        }

        [Fact]
        public void NewerFirmwareIsOfferedAndAnShUpdateRunsToTheEnd()
        {
            Serve(StubsDir());
            TestApp.ConnectNetwork();
            TestApp.Click(TestApp.Window, "btnSetup");
            Setup setup = TestApp.WaitForm<Setup>();
            // The setup window's query thread is kept so the test can check afterwards that the
            // update stopped it.
            System.Threading.Thread query = setup.FreshUiThrd_;

            UpdateEvent update = OpenFirmware();
            // The latest versions come from the served index and the current SH version from the
            // test mount, so both update buttons must be enabled.
            Assert.Contains("1.25.0", Text(update, "textBoxLastVersionSH"));
            Assert.Contains("1.24.0", Text(update, "textBoxCurrentVersionSH"));
            Assert.Contains("1.25.0", Text(update, "textBoxLastVersionMHC"));
            Assert.True(Enabled(update, "btnUpdateSH") && Enabled(update, "btnUpdateMHC"));

            TestApp.Click(update, "btnUpdateSH");
            // Confirms the update; the window closes itself when the update is done, waited for up
            // to 60 seconds.
            TestApp.AnswerMessageBox("OK");
            TestApp.WaitUntil(() => TestApp.Ui(() => Application.OpenForms.OfType<UpdateEvent>().Any()) == false, 60000);
            // The update stops the setup window's queries (Mono keeps the window itself open,
            // since it does not close a window that a modal dialog has disabled).
            Assert.False(query.IsAlive || setup.IsFreshUI_);
            TestApp.Ui(() => setup.Close());
            // The mount must have received the SH part with exactly the bytes of the v1.25.0 file,
            // and the app must then drop its connection.
            Assert.Equal("SH", TestApp.Mount.LastUpdatePart);
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubsDir(), "firmware", "mount", "SH20", "SH20_v1.25.0.bin")), TestApp.Mount.LastUpdateImage);
            TestApp.WaitUntil(() => !Main._isConnected);
            Assert.False(TestApp.Impl.IsConnected());
        }

        [Fact]
        public void OnlyAVerifiedNewerFileIsOffered()
        {
            // The index claims another MD5 for the SH file, so it is not taken.
            string root = Path.Combine(TestApp.Home, "badserver");
            string dir = Path.Combine(root, "firmware", "mount", "SH20");
            string good = Path.Combine(StubsDir(), "firmware", "mount", "SH20");
            Directory.CreateDirectory(dir);
            // The firmware files are copied unchanged, so only the index entry differs from the
            // good server's.
            foreach (string file in Directory.GetFiles(good, "*.bin"))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            File.WriteAllText(Path.Combine(dir, "SH20.json"),
                File.ReadAllText(Path.Combine(good, "SH20.json")).Replace("de02f25a05205290dff11e597230253e", "00000000000000000000000000000000"));
            Serve(root);
            TestApp.ConnectNetwork();

            UpdateEvent update = OpenFirmware();
            // With the check failing, the SH button stays disabled and the SH current version
            // shows the nodevice text, while the MHC update is still offered.
            Assert.False(Enabled(update, "btnUpdateSH"));
            Assert.Equal(GUtil.fromid("nodevice"), Text(update, "textBoxCurrentVersionSH"));
            Assert.True(Enabled(update, "btnUpdateMHC"));
            TestApp.Ui(() => update.Close());

            // The same file with a current version that is not older is not offered either.
            TestApp.Mount.HandControllerVersion = "1.25.00";
            // Reconnecting makes the app read the hand controller version just set on the test
            // mount.
            TestApp.Disconnect();
            TestApp.ConnectNetwork();
            update = OpenFirmware();
            Assert.False(Enabled(update, "btnUpdateMHC"));
            TestApp.Ui(() => update.Close());
            // Puts back the hand controller version the other firmware test expects to find.
            TestApp.Mount.HandControllerVersion = "1.24.01";
        }
    }
}
