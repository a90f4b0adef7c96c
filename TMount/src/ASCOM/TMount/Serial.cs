/*
 * Implements Iface over three transports: a serial port, a TCP socket and a Bluetooth link. Each
 * keeps its connection in static fields on Main rather than in the instance, so all instances of a
 * transport share one connection. Callers check BytesToRead, then Read, and send with WriteLine,
 * while Open and Close set up and tear down the shared connection. Failures are mostly swallowed:
 * reads report zero bytes and writes are dropped.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ASCOM.TMount
{
    internal class ISerial : Iface
    {
        /// <summary>
        /// Holds the text of the most recent failed open attempt; it is cleared when Open starts,
        /// so it stays empty if the first attempt succeeds.
        /// </summary>
        public static string LastOpenError { get; private set; }

        /// <summary>
        /// Replaces Main.serial_ on every construction, either with the port passed in or with a
        /// new unopened port.
        /// </summary>
        public ISerial(SerialPort sharedPort = null)
        {
            Main.serial_ = sharedPort ?? new SerialPort();
        }

        public bool IsOpen { get { return Main.serial_.IsOpen; } }

        public int BytesToRead { get { return Main.serial_.BytesToRead; } }

        public int Read(byte[] buffer, int offset, int count)
        {
            return Main.serial_.Read(buffer, offset, count);
        }

        /// <summary>
        /// SerialPort.Write sends the text as given and does not append NewLine, so any terminator
        /// must already be in the text.
        /// </summary>
        public void WriteLine(string text)
        {
            Main.serial_.Write(text);
        }

        public void Open(Config cfg)
        {
            LastOpenError = "";
            // Makes up to three attempts and stops as soon as the port is open; if the port is
            // already open, no settings are applied. A later success leaves an earlier attempt's
            // message in LastOpenError.
            for (int i = 0; i < 3 && !Main.serial_.IsOpen; i++)
            {
                try
                {
                    // Settings are reapplied on each attempt: the configured port name, 115200
                    // baud, 8 data bits, no parity, one stop bit, and 500 ms read and write
                    // timeouts.
                    Main.serial_.PortName = cfg.ComPort;
                    Main.serial_.BaudRate = 115200;
                    Main.serial_.DataBits = 8;
                    Main.serial_.StopBits = StopBits.One;
                    Main.serial_.Parity = Parity.None;
                    Main.serial_.ReadTimeout = 500;
                    Main.serial_.WriteTimeout = 500;
                    Main.serial_.NewLine = "\r\n";
                    Main.serial_.Open();
                }
                catch (Exception ex)
                {
                    LastOpenError = string.Format("{0} (0x{1:X8}): {2}", ex.GetType().Name, ex.HResult, ex.Message);
                    if (Main.serial_.IsOpen)
                    {
                        Main.serial_.Close();
                    }
                    Thread.Sleep(120);
                }
            }
        }

        public void Close()
        {
            Main.serial_.Close();
        }

        public void FlushInBuffer()
        {
        }
    }

    internal class IWifi : Iface
    {
        private readonly object lock_ = new object();

        public bool IsOpen
        {
            get
            {
                // Requires a socket object, the shared connected flag and the socket's own
                // Connected state to all agree.
                return Main.socket_ != null && Main._isSocketConnected && Main.socket_.Connected;
            }
        }

        public int BytesToRead
        {
            get
            {
                if (!IsOpen)
                {
                    return 0;
                }
                try
                {
                    return Main.socket_.Available;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Receive can block up to the 3000 ms ReceiveTimeout; a timeout or any other error returns
        /// 0, the same as a closed connection.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                return 0;
            }
            try
            {
                return Main.socket_.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch
            {
                return 0;
            }
        }

        public void WriteLine(string text)
        {
            if (!IsOpen)
            {
                return;
            }
            try
            {
                // ASCII encoding turns any character above 127 into '?'; send errors are dropped
                // without notice.
                byte[] data = Encoding.ASCII.GetBytes(text);
                Main.socket_.Send(data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always closes and clears the previous socket first, so a blank address leaves the
        /// connection closed rather than unchanged.
        /// </summary>
        public void Open(Config cfg)
        {
            lock (lock_)
            {
                try { Main.socket_?.Close(); } catch { }
                try { Main.socket_?.Dispose(); } catch { }
                Main.socket_ = null;
                Main._isSocketConnected = false;

                try
                {
                    string ipAddr = cfg.WifiAddress;
                    if (string.IsNullOrWhiteSpace(ipAddr))
                    {
                        return;
                    }

                    // The address must be a literal IPv4 address and the port is fixed at 8080.
                    // IPAddress.Parse throws on a host name, and the catch below then leaves the
                    // socket null.
                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipAddr), 8080);
                    Main.socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    Main.socket_.NoDelay = true;
                    Main.socket_.ReceiveBufferSize = 4096;
                    Main.socket_.SendBufferSize = 4096;
                    Main.socket_.ReceiveTimeout = 3000;
                    Main.socket_.SendTimeout = 3000;
                    Main.socket_.Connect(remoteEP);
                    Main._isSocketConnected = true;
                }
                catch
                {
                    Main._isSocketConnected = false;
                    try { Main.socket_?.Close(); } catch { }
                    Main.socket_ = null;
                }
            }
        }

        /// <summary>
        /// Clears the shared flag first so IsOpen turns false at once. It then shuts down both
        /// directions and pauses 100 ms before closing and disposing the socket.
        /// </summary>
        public void Close()
        {
            lock (lock_)
            {
                Main._isSocketConnected = false;
                try
                {
                    if (Main.socket_ != null && Main.socket_.Connected)
                    {
                        Main.socket_.Shutdown(SocketShutdown.Both);
                        Thread.Sleep(100);
                    }
                }
                catch { }
                try
                {
                    if (Main.socket_ != null)
                    {
                        Main.socket_.Close();
                        Main.socket_.Dispose();
                    }
                }
                catch { }
                Main.socket_ = null;
            }
        }

        /// <summary>
        /// Discards only the bytes already buffered when the call runs; data arriving afterwards
        /// stays unread.
        /// </summary>
        public void FlushInBuffer()
        {
            try
            {
                if (Main.socket_ != null && Main.socket_.Available > 0)
                {
                    byte[] buffer = new byte[Main.socket_.Available];
                    Main.socket_.Receive(buffer);
                }
            }
            catch { }
        }
    }

    internal class IBle : Iface
    {
        public bool IsOpen
        {
            get { return Main._isBluetoothConnected; }
        }

        /// <summary>
        /// Reports 0 until _isMessageReply is set, even if the queue holds data. Otherwise it sums
        /// the lengths of the queued blocks, counting null blocks as zero.
        /// </summary>
        public int BytesToRead
        {
            get
            {
                if (!Main._isMessageReply)
                {
                    return 0;
                }
                lock (Main._bluetoothRecvQueue)
                {
                    int total = 0;
                    foreach (byte[] b in Main._bluetoothRecvQueue)
                    {
                        total += b != null ? b.Length : 0;
                    }
                    return total;
                }
            }
        }

        /// <summary>
        /// Drains queued blocks in order into buffer starting at offset, and skips null or empty
        /// blocks. It does not check _isMessageReply.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
            {
                return 0;
            }
            int copied = 0;
            lock (Main._bluetoothRecvQueue)
            {
                while (copied < count && Main._bluetoothRecvQueue.Count > 0)
                {
                    byte[] block = Main._bluetoothRecvQueue.Dequeue();
                    if (block == null || block.Length == 0)
                    {
                        continue;
                    }
                    // When a block is larger than the space left, the remainder goes back to the
                    // head. For example, with count 4 and blocks [6 bytes, 3 bytes], 4 bytes are
                    // copied and the queue becomes [2, 3], so the leftover is read first.
                    int take = Math.Min(count - copied, block.Length);
                    Array.Copy(block, 0, buffer, offset + copied, take);
                    copied += take;
                    if (take < block.Length)
                    {
                        byte[] rest = new byte[block.Length - take];
                        Array.Copy(block, take, rest, 0, rest.Length);
                        // Queue has no push-to-front, so the queue is rebuilt with the leftover
                        // first and the remaining blocks after it in their old order.
                        byte[][] later = Main._bluetoothRecvQueue.ToArray();
                        Main._bluetoothRecvQueue.Clear();
                        Main._bluetoothRecvQueue.Enqueue(rest);
                        foreach (byte[] b in later) Main._bluetoothRecvQueue.Enqueue(b);
                    }
                }
                // _isMessageReply is cleared only when the queue is fully drained, so a partial
                // read keeps BytesToRead reporting the rest.
                if (Main._bluetoothRecvQueue.Count == 0)
                {
                    Main._isMessageReply = false;
                }
            }
            return copied;
        }

        public void WriteLine(string text)
        {
            if (!IsOpen)
            {
                return;
            }
            try
            {
                byte[] data = BluetoothUtility.GetStringToByteArray(text, false);
                Main.mManage_?.Send(data);
            }
            catch { }
        }

        /// <summary>
        /// Returns at once if already connected, or if there is no manager or device address.
        /// Otherwise it starts a connect and polls every 20 ms for up to about 5000 ms for the
        /// connected flag. It returns either way, so callers must check IsOpen.
        /// </summary>
        public void Open(Config cfg)
        {
            if (IsOpen)
            {
                return;
            }
            if (Main.mManage_ == null || string.IsNullOrWhiteSpace(Main._deviceMac))
            {
                return;
            }
            Main.mManage_.Connect(Main._deviceMac);
            int start = Environment.TickCount;
            // Environment.TickCount wraps around, but int subtraction wraps too, so the elapsed
            // time stays correct across the wrap.
            while (!Main._isBluetoothConnected && Environment.TickCount - start <= 5000)
            {
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Does nothing when not connected. Otherwise it disposes the manager, clears both
        /// Bluetooth flags, empties the receive queue and resets _recvBuffer.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            try
            {
                Main.mManage_?.Dispose();
            }
            catch { }
            Main._isBluetoothInterval = false;
            Main._isBluetoothConnected = false;
            lock (Main._bluetoothRecvQueue)
            {
                Main._bluetoothRecvQueue.Clear();
            }
            Main._recvBuffer = "";
        }

        /// <summary>
        /// Empties the queue and clears the reply flag, so BytesToRead reports 0 until the flag is
        /// set again.
        /// </summary>
        public void FlushInBuffer()
        {
            lock (Main._bluetoothRecvQueue)
            {
                Main._bluetoothRecvQueue.Clear();
            }
            Main._isMessageReply = false;
        }
    }
}
