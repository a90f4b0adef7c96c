// STAND-IN, not the real Bluetooth code.
//
// On Windows BleBluetoothInfo wraps the system's Bluetooth LE stack (device watcher, GATT
// connection, write and notify characteristics). This build has no radio, so this class stands in
// for both the radio and the mount's BLE module:
//   - a scan "finds" the devices listed in the environment variable TMOUNT_BLE_DEVICES,
//     a ';'-separated list of name=host:port entries, e.g.
//         TMOUNT_BLE_DEVICES=TMount-BLE=127.0.0.1:8080;Spare=127.0.0.2:8080
//     (no variable, no devices; entries that do not parse are skipped);
//   - each device gets a made-up MAC and UUID derived from its name, so both stay the same from
//     run to run;
//   - "connecting" to a device opens a TCP connection to its host:port; Write sends on it, and the
//     bytes that arrive come back as BluetoothData messages.
// Like the system stack, every message is raised on a thread of its own (thread pool or the
// reader thread), never inside the caller's call. Only the members BleBluetoothManage uses exist.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ASCOM.TMount
{
    /// <summary>
    /// Stand-in for the BLE stack and the mount's BLE module: scans the devices configured in
    /// TMOUNT_BLE_DEVICES and links to them over TCP. See the header of this file.
    /// </summary>
    public class BleBluetoothInfo
    {
        /// <summary>
        /// Name of the environment variable that lists the devices.
        /// </summary>
        public const string DevicesVariable = "TMOUNT_BLE_DEVICES";

        /// <summary>
        /// How long a connect may take before it is reported as Error, in milliseconds. Shorter
        /// than the 5 s IBle.Open waits.
        /// </summary>
        private const int ConnectTimeout = 3000;

        /// <summary>
        /// One configured device.
        /// </summary>
        private class Device
        {
            public string Name;
            public string Mac;
            public string Uuid;
            public string Host;
            public int Port;
        }

        /// <summary>
        /// The form given by the owner. The system stack uses it to reach the UI thread; the
        /// stand-in only keeps it.
        /// </summary>
        private readonly System.Windows.Forms.Form form_;

        /// <summary>
        /// Guards state_, session_, client_, stream_ and linkMac_.
        /// </summary>
        private readonly object lock_ = new object();

        /// <summary>
        /// Serialises writes so two callers cannot interleave their bytes.
        /// </summary>
        private readonly object writeLock_ = new object();

        private BluetoothState state_ = BluetoothState.Disconnected;

        /// <summary>
        /// Bumped by every connect and Dispose. A connect or reader thread whose number is no
        /// longer current has been overtaken and reports nothing.
        /// </summary>
        private int session_;

        private TcpClient client_;
        private NetworkStream stream_;

        /// <summary>
        /// MAC of the device last connected to (or being connected to); used as the text of the
        /// messages that Dispose raises.
        /// </summary>
        private string linkMac_ = "";

        /// <summary>
        /// Messages and connect work waiting to run, in order, on one thread-pool thread at a
        /// time, so callers see them in the order they were made.
        /// </summary>
        private readonly Queue<Action> pending_ = new Queue<Action>();
        private bool pumping_;

        /// <summary>
        /// Device, status and data messages, see <see cref="MsgTypes" />. Raised on thread-pool
        /// threads and on the reader thread, never on the caller's thread.
        /// </summary>
        public event eventRun CallbackData;

        /// <summary>
        /// Initializes a new instance of the <see cref="BleBluetoothInfo" /> class, Disconnected.
        /// </summary>
        /// <param name="form">the owning form</param>
        public BleBluetoothInfo(System.Windows.Forms.Form form)
        {
            this.form_ = form;
        }

        /// <summary>
        /// Current state; Disconnected until the first scan or connect.
        /// </summary>
        public BluetoothState GetBluetoothState()
        {
            lock (this.lock_)
            {
                return this.state_;
            }
        }

        /// <summary>
        /// Starts a scan: state Scanning and its status message, then one BluetoothDevice message
        /// per configured device (data: a Main.BleDeviceInfo, text: the device name).
        /// </summary>
        public void StartBleDeviceWatcher()
        {
            lock (this.lock_)
            {
                this.state_ = BluetoothState.Scanning;
            }

            this.PostStatus("", BluetoothState.Scanning);
            foreach (Device device in ReadDevices())
            {
                Main.BleDeviceInfo info = new Main.BleDeviceInfo { Name = device.Name, Mac = device.Mac, Uuid = device.Uuid };
                this.Post(() => this.Raise(MsgTypes.BluetoothDevice, device.Name, info));
            }
        }

        /// <summary>
        /// Stops the scan: state Scanned and its status message.
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            lock (this.lock_)
            {
                this.state_ = BluetoothState.Scanned;
            }

            this.PostStatus("", BluetoothState.Scanned);
        }

        /// <summary>
        /// Connects to a device found by a scan: state Connecting and its status message at once,
        /// then, in the background, Connected or Error. An earlier link is dropped first.
        /// </summary>
        /// <param name="mac">the device's MAC as given in its BluetoothDevice message</param>
        public void SelectDeviceFromIdAsync(string mac)
        {
            int session;
            lock (this.lock_)
            {
                this.CloseLink();
                session = ++this.session_;
                this.state_ = BluetoothState.Connecting;
                this.linkMac_ = mac ?? "";
            }

            this.PostStatus(mac, BluetoothState.Connecting);
            this.Post(() => this.Connect(mac, session));
        }

        /// <summary>
        /// Sends bytes to the connected device. Does nothing without a link; a failed send closes
        /// the link, which is then reported as Disconnected.
        /// </summary>
        /// <param name="data">the bytes to send</param>
        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            NetworkStream stream;
            lock (this.lock_)
            {
                stream = this.stream_;
            }

            if (stream == null)
            {
                return;
            }

            try
            {
                lock (this.writeLock_)
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BleBluetoothInfo: write failed: " + ex.Message);
                // Closing the stream ends the reader thread, which reports Disconnected.
                try { stream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Closes any link (or cancels a connect in progress): state Disconnected and its status
        /// message. The object can scan and connect again afterwards.
        /// </summary>
        public void Dispose()
        {
            string mac;
            lock (this.lock_)
            {
                this.session_++;
                this.CloseLink();
                this.state_ = BluetoothState.Disconnected;
                mac = this.linkMac_;
            }

            this.PostStatus(mac, BluetoothState.Disconnected);
        }

        /// <summary>
        /// Background part of SelectDeviceFromIdAsync: opens the TCP link and reports the result.
        /// Runs on the message pump, so its messages stay in order with the others.
        /// </summary>
        private void Connect(string mac, int session)
        {
            Device device = null;
            foreach (Device d in ReadDevices())
            {
                if (string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase))
                {
                    device = d;
                    break;
                }
            }

            TcpClient client = null;
            string error = null;
            if (device == null)
            {
                error = "unknown device " + mac;
            }
            else
            {
                try
                {
                    client = new TcpClient();
                    client.NoDelay = true;
                    IAsyncResult ar = client.BeginConnect(device.Host, device.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    {
                        throw new TimeoutException("no answer within " + ConnectTimeout + " ms");
                    }

                    client.EndConnect(ar);
                }
                catch (Exception ex)
                {
                    error = device.Host + ":" + device.Port + ": " + ex.Message;
                    try { client.Close(); } catch { }
                    client = null;
                }
            }

            NetworkStream stream = null;
            lock (this.lock_)
            {
                if (session != this.session_)
                {
                    // Dispose (or another connect) came first; it has already reported.
                    if (client != null)
                    {
                        try { client.Close(); } catch { }
                    }

                    return;
                }

                if (client == null)
                {
                    this.state_ = BluetoothState.Error;
                }
                else
                {
                    stream = client.GetStream();
                    this.client_ = client;
                    this.stream_ = stream;
                    this.state_ = BluetoothState.Connected;
                }
            }

            if (client == null)
            {
                Trace.WriteLine("BleBluetoothInfo: connect failed: " + error);
                this.Raise(MsgTypes.BluetoothStatus, mac, BluetoothState.Error);
                return;
            }

            this.Raise(MsgTypes.BluetoothStatus, mac, BluetoothState.Connected);

            // Started only after Connected has been delivered, so no data message comes before it.
            Thread reader = new Thread(() => this.ReadLoop(mac, session, stream));
            reader.IsBackground = true;
            reader.Name = "BleBluetoothInfo reader";
            reader.Start();
        }

        /// <summary>
        /// Reader thread: raises a BluetoothData message for every block that arrives, and
        /// Disconnected when the remote closes or the link fails (unless Dispose closed it).
        /// </summary>
        private void ReadLoop(string mac, int session, NetworkStream stream)
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (true)
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                    {
                        break;
                    }

                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    this.Raise(MsgTypes.BluetoothData, mac, data);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BleBluetoothInfo: link ended: " + ex.Message);
            }

            lock (this.lock_)
            {
                if (session != this.session_)
                {
                    return;
                }

                this.CloseLink();
                this.state_ = BluetoothState.Disconnected;
            }

            this.PostStatus(mac, BluetoothState.Disconnected);
        }

        /// <summary>
        /// Closes the TCP link, if any. Called with lock_ held; raises nothing.
        /// </summary>
        private void CloseLink()
        {
            if (this.client_ != null)
            {
                try { this.client_.Close(); } catch { }
            }

            this.client_ = null;
            this.stream_ = null;
        }

        private void PostStatus(string mac, BluetoothState state)
        {
            this.Post(() => this.Raise(MsgTypes.BluetoothStatus, mac ?? "", state));
        }

        /// <summary>
        /// Queues work for the message pump, starting a thread-pool thread for it when none is
        /// running.
        /// </summary>
        private void Post(Action work)
        {
            lock (this.pending_)
            {
                this.pending_.Enqueue(work);
                if (this.pumping_)
                {
                    return;
                }

                this.pumping_ = true;
            }

            ThreadPool.QueueUserWorkItem(_ => this.Pump());
        }

        private void Pump()
        {
            while (true)
            {
                Action work;
                lock (this.pending_)
                {
                    if (this.pending_.Count == 0)
                    {
                        this.pumping_ = false;
                        return;
                    }

                    work = this.pending_.Dequeue();
                }

                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("BleBluetoothInfo: " + ex);
                }
            }
        }

        /// <summary>
        /// Calls the subscribers; an exception from one of them is logged and does not stop the
        /// pump or the reader thread.
        /// </summary>
        private void Raise(MsgTypes type, string str, object data)
        {
            eventRun handler = this.CallbackData;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(type, str, data);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BleBluetoothInfo: callback failed: " + ex);
            }
        }

        /// <summary>
        /// Reads the device list from TMOUNT_BLE_DEVICES. Read on every scan and connect, so a
        /// changed variable takes effect without a restart. A name given twice keeps its first
        /// entry.
        /// </summary>
        private static List<Device> ReadDevices()
        {
            List<Device> devices = new List<Device>();
            string setting = Environment.GetEnvironmentVariable(DevicesVariable);
            if (string.IsNullOrWhiteSpace(setting))
            {
                return devices;
            }

            foreach (string part in setting.Split(';'))
            {
                string entry = part.Trim();
                int eq = entry.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                string name = entry.Substring(0, eq).Trim();
                string address = entry.Substring(eq + 1).Trim();
                int colon = address.LastIndexOf(':');
                int port;
                if (colon <= 0 || !int.TryParse(address.Substring(colon + 1), out port) || port < 1 || port > 65535)
                {
                    continue;
                }

                string host = address.Substring(0, colon).Trim('[', ']', ' ');
                if (name.Length == 0 || host.Length == 0 || devices.Exists(d => d.Name == name))
                {
                    continue;
                }

                byte[] hash;
                using (MD5 md5 = MD5.Create())
                {
                    hash = md5.ComputeHash(Encoding.UTF8.GetBytes(name));
                }

                devices.Add(new Device
                {
                    Name = name,
                    Mac = MakeMac(hash),
                    Uuid = new Guid(hash).ToString(),
                    Host = host,
                    Port = port,
                });
            }

            return devices;
        }

        /// <summary>
        /// Formats the first six hash bytes as a MAC, AA:BB:CC:DD:EE:FF, marked locally
        /// administered and unicast so it cannot be mistaken for a vendor's address.
        /// </summary>
        private static string MakeMac(byte[] hash)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                byte b = hash[i];
                if (i == 0)
                {
                    b = (byte)((b | 0x02) & 0xFE);
                }

                if (i > 0)
                {
                    sb.Append(':');
                }

                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
