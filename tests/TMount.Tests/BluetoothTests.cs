/*
 * Runs the Bluetooth connection end to end through the main window and its search window. The
 * constructor starts the shared app, lists four devices through TMOUNT_BLE_DEVICES with only
 * TestBLE at the mount's address, and selects Bluetooth. Dispose disconnects and selects network
 * again, so later test classes start from the network choice. The second test skips the radio and
 * feeds Main's receive queue directly, to check how IBle reads across queued blocks.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ASCOM.TMount;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// Bluetooth LE through the search window, BleBluetoothManage and IBle, with the stand-in
    /// radio reaching the mount stand-in.
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        public BluetoothTests()
        {
            TestApp.Start();
            // Entries are name=address:port separated by semicolons; the scan test waits for
            // exactly these four in the list and picks the first.
            Environment.SetEnvironmentVariable("TMOUNT_BLE_DEVICES", "TestBLE=" + TestApp.MountAddress + ":8080;Spare1=127.0.0.9:8080;Spare2=127.0.0.10:8080;Spare3=127.0.0.11:8080");
            TestApp.Ui(() => TestApp.Find<RadioButton>(TestApp.Window, "rbBluetooth").Checked = true);
        }

        public void Dispose()
        {
            TestApp.Disconnect();
            TestApp.Ui(() => TestApp.Find<RadioButton>(TestApp.Window, "rbNetWork").Checked = true);
        }

        private static SearchEvent OpenSearch()
        {
            TestApp.Click(TestApp.Window, "btnSearch");
            return TestApp.WaitForm<SearchEvent>();
        }

        [Fact]
        public void SearchConnectsToTheChosenDeviceAndMainReconnectsToIt()
        {
            SearchEvent search = OpenSearch();
            ListView list = TestApp.Find<ListView>(search, "bluetoothListView");
            TestApp.Click(search, "btnScan");
            TestApp.WaitUntil(() => TestApp.Ui(() => list.Items.Count) == 4);
            // Selecting an item is what starts the connection; the search window then closes or
            // hides itself, which the next wait checks.
            TestApp.Ui(() => list.Items[0].Selected = true);

            TestApp.WaitUntil(() => TestApp.Ui(() => search.IsDisposed || !search.Visible));
            TestApp.WaitConnected();
            Assert.Equal("TestBLE", TestApp.Ui(() => TestApp.Window.textBluetooth.Text));
            Assert.Matches(@"^[+-]\d\d\*\d\d:\d\d$", TestApp.Impl.GetLati());
            TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<Label>(TestApp.Window, "lbStatus").Text).Contains("N"));

            search = OpenSearch();
            TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<Button>(search, "btnDisconnect").Enabled));
            TestApp.Click(search, "btnDisconnect");
            // Both of Main's static link flags, network and Bluetooth, must clear before Impl is
            // asked directly.
            TestApp.WaitUntil(() => !Main._isConnected && !Main._isBluetoothConnected);
            Assert.False(TestApp.Impl.IsConnected());
            TestApp.Ui(() => search.Close());
            TestApp.Disconnect();

            // With Bluetooth still selected, btnConnect in the main window reconnects to the
            // device chosen earlier.
            TestApp.Click(TestApp.Window, "btnConnect");
            TestApp.WaitConnected();
            Assert.Equal(TestApp.Mount.AtHome, TestApp.Impl.AtHome());
        }

        [Fact]
        public void QueuedBlocksAreReadInTheOrderTheyCame()
        {
            lock (Main._bluetoothRecvQueue)
            {
                Main._bluetoothRecvQueue.Enqueue(Encoding.ASCII.GetBytes("abcdef"));
                Main._bluetoothRecvQueue.Enqueue(Encoding.ASCII.GetBytes("gh#"));
            }
            IBle ble = new IBle();
            byte[] buffer = new byte[9];
            // The first read asks for 4 of the 6 bytes in the first block, and the second asks for
            // 5 more after whatever the first returned. "abcdef" and "gh#" must come out joined in
            // order, however the reads split across the block edge.
            int first = ble.Read(buffer, 0, 4);
            int rest = ble.Read(buffer, first, 5);
            Assert.Equal("abcdefgh#", Encoding.ASCII.GetString(buffer, 0, first + rest));
        }
    }
}
