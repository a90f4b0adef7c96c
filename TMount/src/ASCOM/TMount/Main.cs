/*
 * Hosts the window where the user picks serial, network or Bluetooth, connects through Impl and
 * follows what it reports, and keeps as statics the link state that other classes read and write.
 * The constructor fills the controls from Config, then polls every 100 ms with evtTimer until
 * App.Get() returns an Impl, attaches ImplEventHandler once, and replays the current connect
 * state. ImplEventHandler reads the position on the calling thread and queues ShowEvent onto the
 * UI thread. Bluetooth data from BleBluetoothManage is queued and flagged as a reply on '#', while
 * other Bluetooth messages go to the search dialog when it is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    /// <summary>
    /// Main window. Its statics hold the link state that Impl, the interfaces in Serial.cs and the
    /// dialogs share; the window picks the interface, connects, and shows what Impl reports.
    /// </summary>
    public partial class Main : Form
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently created window.
        /// </summary>
        public static Main Instance;

        public enum eINTERFACE
        {
            Serial,
            NetWork,
            Bluetooth
        }

        /// <summary>
        /// Being static, the choice outlives a window: the constructor checks the matching radio
        /// button from it, and btnConnect_Click reads it.
        /// </summary>
        public static eINTERFACE _eINTERFACE = eINTERFACE.Serial;

        // serial port and socket shared by the interfaces and the firmware update
        public static SerialPort serial_ = new SerialPort();
        public static Socket socket_;
        /// <summary>
        /// The receive loop re-reads this flag before every Receive; clearing it ends the loop once
        /// the current Receive returns or times out.
        /// </summary>
        public static volatile bool _isSocketConnected;

        /// <summary>
        /// Raised on the receive thread with the bytes that arrived; see StartSocketReceive.
        /// </summary>
        public static event Action<byte[]> OnSocketReceived;
        /// <summary>
        /// Only one receive thread runs at a time; StartSocketReceive returns early while this one
        /// is alive.
        /// </summary>
        private static Thread socketReceiveThrd_;

        public static bool _saveLog;
        /// <summary>
        /// In this file only setConnectState writes it; ShowEvent and btnConnect_Click read it.
        /// </summary>
        public static volatile bool _isConnected;
        public static volatile bool _isBootloader;
        public static bool _mainInitialize;
        public static bool _isEFRModule;

        private static volatile bool isUpgrading_;
        public static bool IsUpgrading { get { return isUpgrading_; } }

        public static void SetUpgrading(bool upgrading)
        {
            isUpgrading_ = upgrading;
        }

        // UI culture name, e.g. "zh-CN"
        public static string CurrentLanguage { get { return CultureInfo.CurrentUICulture.Name; } }

        public static string hardwareModStr = "";
        public static string hardwareVerStr = "";
        public static string _currentVersion_SH = "";
        public static string _currentVersion_MHC = "";

        #region Bluetooth
        public class BleDeviceInfo
        {
            public string Name { get; set; }
            public string Mac { get; set; }
            public string Uuid { get; set; }
        }

        // devices found by the search dialog, by address
        public static Dictionary<string, BleDeviceInfo> hashMap = new Dictionary<string, BleDeviceInfo>();
        public static BleBluetoothManage mManage_;
        internal static SearchEvent ConnectBleForm;
        public static string _deviceMac = "";
        public static string _deviceName = "";
        public static string _deviceUuid = "";
        public static volatile bool _isBluetoothConnected;
        public static bool _isBluetoothSelect;
        public static bool _isBluetoothInterval;
        public static volatile bool _isMessageReply;
        /// <summary>
        /// BluetoothCallback locks on this queue both when it enqueues and when it appends to
        /// _recvBuffer.
        /// </summary>
        public static Queue<byte[]> _bluetoothRecvQueue = new Queue<byte[]>();
        /// <summary>
        /// Collects the ASCII text of data chunks until one holds '#', then is emptied. With chunks
        /// ":GR" and "12#", the first leaves ":GR" here and the second sets _isMessageReply; text
        /// after the '#' in that chunk is dropped from this buffer too, though its bytes stay in
        /// the queue.
        /// </summary>
        public static string _recvBuffer = "";
        #endregion

        private bool isParked_;
        private bool isEvtRegistered_;

        public Main()
        {
            InitializeComponent();
            Instance = this;
            Text = "TMount " + svnrev.ver;

            // A configured firmware address replaces the built-in ones.
            string firmwareUrl = Properties.Settings.Default.FirmwareUrl;
            // An empty or blank setting keeps the built-in firmware addresses.
            if (!string.IsNullOrWhiteSpace(firmwareUrl))
            {
                UpdateEvent._firmwareInternalUrl = firmwareUrl;
                UpdateEvent._firmwareExternalUrl = firmwareUrl;
            }

            // mManage_ is static, so it is created, and the callback registered, only by the first
            // window; later windows reuse it.
            if (mManage_ == null)
            {
                mManage_ = new BleBluetoothManage(this);
                mManage_.RegisterCallBack(BluetoothCallback);
            }

            Config config = new Config();
            comboComPort.Items.AddRange(SerialPort.GetPortNames());
            comboComPort.Text = config.ComPort;
            textNetWork.Text = config.WifiAddress;
            // Each assignment can raise rbInterface_CheckedChanged, which only copies the checked
            // button back into _eINTERFACE, so the stored choice survives.
            rbSerial.Checked = _eINTERFACE == eINTERFACE.Serial;
            rbNetWork.Checked = _eINTERFACE == eINTERFACE.NetWork;
            rbBluetooth.Checked = _eINTERFACE == eINTERFACE.Bluetooth;
            // Starts disabled and resets the static _isConnected, even when an earlier window had
            // been connected.
            setConnectState(false);

            // App creates Impl on another thread; its events are taken as soon as it exists.
            evtTimer.Tick += (s, e) => RegisterImplEvent();
            evtTimer.Start();
            // _mainInitialize turns true the first time the window is shown.
            Shown += (s, e) => { _mainInitialize = true; };
        }

        private void RegisterImplEvent()
        {
            // The flag makes sure the handler is attached once, even if a tick was already queued
            // when the timer stopped.
            if (isEvtRegistered_ || App.Get() == null)
            {
                return;
            }
            isEvtRegistered_ = true;
            evtTimer.Stop();
            App.Get().evt += new Impl.EvtHandler(ImplEventHandler);
            // a connect made before this took the events fired EVT_CONNECT unseen
            ShowEvent(eCMD.EVT_CONNECT, App.Get().IsConnected() ? "1" : "0", null);
        }

        /// <summary>
        /// Impl fires from its worker threads, so every change of the window is marshalled.
        /// </summary>
        private void ImplEventHandler(eCMD evt, string str)
        {
            // The RA and Dec strings are read here, on Impl's thread, so they match the moment of
            // this status event.
            string position = null;
            if (evt == eCMD.EVT_STATUS)
            {
                Impl impl = App.Get();
                position = "RA " + impl.GetRAString() + "   Dec " + impl.GetDecString();
            }
            // With no window handle, BeginInvoke would throw, so the event is dropped; the catch
            // covers a handle destroyed between this check and the call.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(() => ShowEvent(evt, str, position)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ShowEvent(eCMD evt, string str, string position)
        {
            switch (evt)
            {
                case eCMD.EVT_STATUS:
                    lbStatus.Text = "Status: " + str;
                    lbPosition.Text = position;
                    break;
                case eCMD.EVT_TRACKING_STATUS:
                    // Only the exact text of bool.TrueString ("True") shows On; any other text
                    // shows Off.
                    lbTracking.Text = "Tracking: " + (str == bool.TrueString ? "On" : "Off");
                    break;
                case eCMD.EVT_CONNECT:
                    // "1" means connected and any other value disconnected; the version label is
                    // refreshed with each connect event.
                    setConnectState(str == "1");
                    lbVersion.Text = hardwareVerStr;
                    break;
                case eCMD.EVT_PARKBTN:
                    btnPark.Enabled = false;
                    break;
                case eCMD.EVT_PARKBTNTRUE:
                    // Park is re-enabled only while connected.
                    btnPark.Enabled = _isConnected;
                    break;
                case eCMD.EVT_ERROR:
                    GUtil.MsgErr(this, str);
                    break;
            }
        }

        public void setConnectState(bool connected)
        {
            _isConnected = connected;
            btnConnect.Text = connected ? "Disconnect" : "Connect";
            btnPark.Enabled = connected;
            btnHome.Enabled = connected;
            btnFirmware.Enabled = connected;
            btnSetup.Enabled = connected;
            // Status labels are cleared only when disconnecting; on connect they wait for the next
            // status events.
            if (!connected)
            {
                lbStatus.Text = "Status: disconnected";
                lbTracking.Text = "";
                lbPosition.Text = "";
            }
        }

        public void setParkstation()
        {
            // The next Park click calls Unpark instead of opening ParkEvent.
            isParked_ = true;
            btnPark.Text = "Unpark";
        }

        private void rbInterface_CheckedChanged(object sender, EventArgs e)
        {
            if (rbSerial.Checked) _eINTERFACE = eINTERFACE.Serial;
            if (rbNetWork.Checked) _eINTERFACE = eINTERFACE.NetWork;
            if (rbBluetooth.Checked) _eINTERFACE = eINTERFACE.Bluetooth;
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            Impl impl = App.Get();
            if (impl == null)
            {
                return;
            }
            if (_isConnected)
            {
                // Disconnects and resets the buttons straight away.
                impl.Connect(false, false);
                setConnectState(false);
                return;
            }
            if (_eINTERFACE == eINTERFACE.Serial)
            {
                // Only the serial interface passes a value from this window into Impl before
                // connecting.
                impl.ComPort = comboComPort.Text;
            }
            // On success nothing changes here; the buttons follow when EVT_CONNECT reaches
            // ShowEvent.
            if (!impl.Connect(true, false))
            {
                GUtil.MsgErr(this, impl.LastConnectError);
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // The using block disposes the dialog once ShowDialog returns; mainForm_ is set first
            // so the dialog can reach this window.
            using (SearchEvent form = new SearchEvent())
            {
                form.mainForm_ = this;
                form.ShowDialog(this);
            }
        }

        private void btnPark_Click(object sender, EventArgs e)
        {
            if (isParked_)
            {
                App.Get().Unpark();
                isParked_ = false;
                btnPark.Text = "Park";
                return;
            }
            using (ParkEvent form = new ParkEvent())
            {
                form.ShowDialog(this);
            }
        }

        private void btnHome_Click(object sender, EventArgs e)
        {
            using (HomeEvent form = new HomeEvent())
            {
                form.ShowDialog(this);
            }
        }

        private void btnFirmware_Click(object sender, EventArgs e)
        {
            using (UpdateEvent form = new UpdateEvent())
            {
                form.ShowDialog(this);
            }
        }

        private void btnSetup_Click(object sender, EventArgs e)
        {
            // Keeps a single Setup window: an open one is brought to the front instead of creating
            // another.
            if (Setup.Instance != null)
            {
                Setup.Instance.Activate();
                return;
            }
            new Setup().Show(this);
        }

        private void chkNight_CheckedChanged(object sender, EventArgs e)
        {
            // Every open form is re-themed, so dialogs that are already open switch as well.
            ThemeManager.CurrentTheme = chkNight.Checked ? ThemeMode.Night : ThemeMode.Day;
            foreach (Form form in Application.OpenForms)
            {
                ThemeManager.ApplyTheme(form);
            }
        }

        private void chkSaveLog_CheckedChanged(object sender, EventArgs e)
        {
            _saveLog = chkSaveLog.Checked;
            if (_saveLog)
            {
                // Each time logging is switched on it starts a new file.
                Impl._logFile = Path.Combine(Impl._logDir, "TMount_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
            }
        }

        /// <summary>
        /// Receives from socket_ on a background thread while _isSocketConnected and raises
        /// OnSocketReceived with what arrived. Used by the firmware update once Impl's status loop
        /// has stopped.
        /// </summary>
        public static void StartSocketReceive()
        {
            if (socketReceiveThrd_ != null && socketReceiveThrd_.IsAlive)
            {
                return;
            }
            // The background thread does not keep the process alive after the windows close.
            socketReceiveThrd_ = new Thread(() =>
            {
                // Each event carries at most 4096 bytes; a longer burst arrives as several events.
                byte[] buffer = new byte[4096];
                while (_isSocketConnected)
                {
                    int count;
                    try
                    {
                        // A local copy means setting socket_ to null on another thread cannot
                        // affect this Receive after the null check.
                        Socket socket = socket_;
                        if (socket == null)
                        {
                            break;
                        }
                        count = socket.Receive(buffer);
                    }
                    catch (SocketException ex)
                    {
                        // a receive timeout only means nothing arrived
                        if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                        {
                            // The loop goes back to the flag check, so clearing _isSocketConnected
                            // ends it after at most one timeout.
                            continue;
                        }
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    // Zero bytes means the peer closed the connection.
                    if (count == 0)
                    {
                        break;
                    }
                    // A fresh array of exactly count bytes lets handlers keep it while the buffer
                    // is reused.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    // Handlers run on this thread, one chunk at a time, before the next Receive
                    // begins.
                    OnSocketReceived?.Invoke(data);
                }
            })
            { IsBackground = true };
            socketReceiveThrd_.Start();
        }

        /// <summary>
        /// BleBluetoothManage's callback. Device and status messages go to the search dialog while
        /// it is open; data messages are queued for IBle, and a reply is whole once it holds '#'.
        /// </summary>
        private void BluetoothCallback(MsgTypes type, string str, object data = null)
        {
            if (type == MsgTypes.BluetoothData)
            {
                // Data that is not a byte array is ignored.
                byte[] bytes = data as byte[];
                if (bytes == null)
                {
                    return;
                }
                lock (_bluetoothRecvQueue)
                {
                    _bluetoothRecvQueue.Enqueue(bytes);
                    _recvBuffer += Encoding.ASCII.GetString(bytes);
                    if (_recvBuffer.Contains("#"))
                    {
                        // This file only ever sets the flag here and never clears it.
                        _isMessageReply = true;
                        _recvBuffer = "";
                    }
                }
                return;
            }

            // Reading the field once keeps the checks and the call on the same dialog even if the
            // field changes meanwhile.
            SearchEvent form = ConnectBleForm;
            if (form != null && !form.IsDisposed && form.IsHandleCreated)
            {
                try
                {
                    form.BeginInvoke(new Action(() => form.BluetoothCallback(type, str, data)));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            // With no dialog open, only Connected and Disconnected states change the flag; any
            // other state leaves it as it was.
            if (type == MsgTypes.BluetoothStatus && data is BluetoothState)
            {
                BluetoothState state = (BluetoothState)data;
                if (state == BluetoothState.Connected)
                {
                    _isBluetoothConnected = true;
                }
                else if (state == BluetoothState.Disconnected)
                {
                    _isBluetoothConnected = false;
                }
            }
        }
    }
}
