// Stand-in for the telescope mount (device) used to run TMount without hardware. This file is the
// mount's network side: a TCP server that accepts several clients at once (one thread each, all
// sharing one MountState), splits the ":...#" commands out of the byte stream, and runs the
// network firmware bootloader that UpdateEvent.cs talks to after ":Update01#" / ":Update02#".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MountSimulator
{
    /// <summary>
    /// A simulated mount on a TCP port. Usable in-process by tests: construct, Start, talk to
    /// 127.0.0.1:Port, Stop. The properties below read and set the mount without the protocol.
    /// </summary>
    public class MountSimulator : IDisposable
    {
        private readonly IPAddress address_;
        private readonly int requestedPort_;
        private readonly MountState state_ = new MountState();
        private readonly List<ClientConnection> clients_ = new List<ClientConnection>();
        private TcpListener listener_;
        private Thread acceptThread_;
        private volatile bool running_;

        /// <param name="address">Address to listen on, e.g. IPAddress.Loopback.</param>
        /// <param name="port">TCP port; 0 picks a free one, see Port after Start.</param>
        public MountSimulator(IPAddress address, int port)
        {
            address_ = address ?? throw new ArgumentNullException(nameof(address));
            requestedPort_ = port;
            Port = port;
        }

        public IPAddress Address { get { return address_; } }

        /// <summary>The bound port (the real one after Start, also when 0 was asked for).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            if (running_) return;
            listener_ = new TcpListener(address_, requestedPort_);
            // a restarted stand-in takes its address back at once
            listener_.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener_.Start();
            Port = ((IPEndPoint)listener_.LocalEndpoint).Port;
            running_ = true;
            acceptThread_ = new Thread(AcceptLoop) { IsBackground = true, Name = "MountSimulator accept" };
            acceptThread_.Start();
        }

        /// <summary>Closes the listener and every client connection.</summary>
        public void Stop()
        {
            if (!running_) return;
            running_ = false;
            try { listener_.Stop(); } catch (SocketException) { }
            ClientConnection[] open;
            lock (clients_)
            {
                open = clients_.ToArray();
                clients_.Clear();
            }
            foreach (ClientConnection client in open)
            {
                client.Close();
            }
            acceptThread_?.Join(1000);
            foreach (ClientConnection client in open)
            {
                client.Join(1000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        #region Knobs

        /// <summary>Pointing right ascension in hours.</summary>
        public double RightAscension { get { return state_.RightAscension; } set { state_.RightAscension = value; } }

        /// <summary>Pointing declination in degrees.</summary>
        public double Declination { get { return state_.Declination; } set { state_.Declination = value; } }

        public bool Tracking { get { return state_.Tracking; } set { state_.Tracking = value; } }

        /// <summary>Reported as "H" in the ":GU#" status.</summary>
        public bool AtHome { get { return state_.AtHome; } set { state_.AtHome = value; } }

        /// <summary>":GPS#" answers "2#" while parked.</summary>
        public bool Parked { get { return state_.Parked; } set { state_.Parked = value; } }

        /// <summary>True while a goto, park, home or axis move runs (no "N" in the status).</summary>
        public bool Slewing { get { return state_.Slewing; } }

        /// <summary>Length of a goto, park or home move in seconds (default 3).</summary>
        public double MoveSeconds { get { return state_.MoveSeconds; } set { state_.MoveSeconds = value; } }

        /// <summary>":GVP#", default "TMOUNT".</summary>
        public string Model { get { return state_.Model; } set { state_.Model = value; } }

        /// <summary>":GV#" (SH main board), default "1.24.00".</summary>
        public string MountVersion { get { return state_.MountVersion; } set { state_.MountVersion = value; } }

        /// <summary>":GMV#" (MHC hand controller / Wi-Fi module), default "1.24.01".</summary>
        public string HandControllerVersion { get { return state_.HandControllerVersion; } set { state_.HandControllerVersion = value; } }

        /// <summary>How many firmware updates reached the flash command.</summary>
        public int UpdatesFinished { get { return state_.UpdatesFinished; } }

        /// <summary>"SH" or "MHC" for the last finished update, null before one.</summary>
        public string LastUpdatePart { get { return state_.LastUpdatePart; } }

        /// <summary>The firmware bytes of the last finished update, packets in serial order.</summary>
        public byte[] LastUpdateImage { get { return state_.LastUpdateImage; } }

        /// <summary>The flash frame of the last finished update: EE 2E nn (SH) or EE 1E (MHC).</summary>
        public byte[] LastFlashCommand { get { return state_.LastFlashCommand; } }

        #endregion

        private void AcceptLoop()
        {
            while (running_)
            {
                Socket socket;
                try
                {
                    socket = listener_.AcceptSocket();
                }
                catch (SocketException)
                {
                    break;  // listener stopped
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                socket.NoDelay = true;
                var client = new ClientConnection(this, socket);
                lock (clients_)
                {
                    if (!running_)
                    {
                        client.Close();
                        break;
                    }
                    clients_.Add(client);
                }
                client.Start();
            }
        }

        private void Forget(ClientConnection client)
        {
            lock (clients_)
            {
                clients_.Remove(client);
            }
        }

        /// <summary>
        /// One TCP client. In command mode the bytes are split on '#' and everything before the
        /// first ':' of a piece is dropped (e.g. the raw EE EF F3 EF EE mode probe). After
        /// ":Update01#" (SH) or ":Update02#" (MHC) the connection switches to bootloader frames:
        /// a 2-byte big-endian length N, then N bytes, as UpdateEvent sends them (in pieces).
        /// </summary>
        private sealed class ClientConnection
        {
            private const int MaxCommandLength = 4096;
            private readonly MountSimulator owner_;
            private readonly Socket socket_;
            private readonly Thread thread_;
            private readonly List<byte> pending_ = new List<byte>();
            private volatile bool closed_;

            // Bootloader state: null in command mode, else "SH" or "MHC".
            private string updatePart_;
            private readonly SortedDictionary<int, byte[]> packets_ = new SortedDictionary<int, byte[]>();
            private string lastAnswer_;

            public ClientConnection(MountSimulator owner, Socket socket)
            {
                owner_ = owner;
                socket_ = socket;
                thread_ = new Thread(Run) { IsBackground = true, Name = "MountSimulator client" };
            }

            public void Start() { thread_.Start(); }

            public void Join(int timeoutMs)
            {
                if (thread_.IsAlive && thread_ != Thread.CurrentThread) thread_.Join(timeoutMs);
            }

            public void Close()
            {
                closed_ = true;
                try { socket_.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
                socket_.Close();
            }

            private void Run()
            {
                var buffer = new byte[8192];
                try
                {
                    while (!closed_)
                    {
                        int count = socket_.Receive(buffer);
                        if (count <= 0) break;
                        pending_.AddRange(buffer.Take(count));
                        while (!closed_ && (updatePart_ == null ? TakeCommand() : TakeFrame()))
                        {
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    Close();
                    owner_.Forget(this);
                }
            }

            private void Send(string text)
            {
                socket_.Send(Encoding.ASCII.GetBytes(text));
            }

            /// <summary>Handles one '#'-terminated command; false when none is complete yet.</summary>
            private bool TakeCommand()
            {
                int end = pending_.IndexOf((byte)'#');
                if (end < 0)
                {
                    if (pending_.Count > MaxCommandLength) pending_.Clear();
                    return false;
                }
                byte[] piece = pending_.GetRange(0, end).ToArray();
                pending_.RemoveRange(0, end + 1);

                int start = Array.IndexOf(piece, (byte)':');
                if (start < 0) return true;  // no command in it, only noise
                string body = Encoding.ASCII.GetString(piece, start + 1, piece.Length - start - 1);

                if (body == "Update01" || body == "Update02")
                {
                    EnterBootloader(body == "Update01" ? "SH" : "MHC");
                    return true;
                }

                string reply = owner_.state_.Execute(body);
                if (reply != null) Send(reply);
                return true;
            }

            private void EnterBootloader(string part)
            {
                // UpdateEvent needs the two answers in separate reads: "Updating" (exactly 8
                // characters) marks the bootloader, then "1#" starts the transfer.
                Send("Updating");
                Thread.Sleep(300);
                Send("1#");
                updatePart_ = part;
                packets_.Clear();
                lastAnswer_ = "1#";
            }

            /// <summary>Handles one length-prefixed frame; false when none is complete yet.</summary>
            private bool TakeFrame()
            {
                if (pending_.Count < 2) return false;
                int length = (pending_[0] << 8) | pending_[1];
                if (pending_.Count < 2 + length) return false;
                byte[] frame = pending_.GetRange(2, length).ToArray();
                pending_.RemoveRange(0, 2 + length);
                HandleFrame(frame);
                return true;
            }

            private void HandleFrame(byte[] frame)
            {
                if (frame.Length >= 2 && frame[0] == 0xEE)
                {
                    switch (frame[1])
                    {
                        case 0x3E:  // the dialog timed out waiting: repeat the last answer
                            if (lastAnswer_ != null) Send(lastAnswer_);
                            return;
                        case 0x1E:  // flash the MHC image
                        case 0x2E:  // flash the SH image (third byte: target area)
                            Flash(frame);
                            return;
                    }
                }
                Answer(AcceptDataFrame(frame) ? "Correct" : "Error");
            }

            /// <summary>
            /// head (EE E1/E2 for MHC, EE E3/E4 for SH; E2/E4 mark the last packet) + data +
            /// 4-byte big-endian sum of the data bytes + 2-byte big-endian serial + tail (xE EE).
            /// </summary>
            private bool AcceptDataFrame(byte[] frame)
            {
                if (frame.Length < 10 || frame[0] != 0xEE) return false;
                byte kind = frame[1];
                bool expected = updatePart_ == "SH" ? (kind == 0xE3 || kind == 0xE4) : (kind == 0xE1 || kind == 0xE2);
                byte tail = (byte)(((kind & 0x0F) << 4) | 0x0E);
                if (!expected || frame[frame.Length - 2] != tail || frame[frame.Length - 1] != 0xEE) return false;

                int dataLength = frame.Length - 10;
                uint sum = 0;
                for (int i = 0; i < dataLength; i++) sum += frame[2 + i];
                int at = 2 + dataLength;
                uint check = ((uint)frame[at] << 24) | ((uint)frame[at + 1] << 16) | ((uint)frame[at + 2] << 8) | frame[at + 3];
                int serial = (frame[at + 4] << 8) | frame[at + 5];
                if (sum != check) return false;

                var data = new byte[dataLength];
                Array.Copy(frame, 2, data, 0, dataLength);
                packets_[serial] = data;  // a resent packet replaces the earlier copy
                return true;
            }

            private void Flash(byte[] frame)
            {
                string part = frame[1] == 0x2E ? "SH" : "MHC";
                byte[] image = packets_.Values.SelectMany(p => p).ToArray();
                owner_.state_.RecordUpdate(part, image, frame);
                Answer("finish");
                // The mount reboots into the new firmware: this connection ends.
                Thread.Sleep(100);
                Close();
            }

            private void Answer(string text)
            {
                lastAnswer_ = text;
                Send(text);
            }
        }
    }
}
