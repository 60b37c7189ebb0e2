/*
 * Holds one TCP connection to the server. The constructor connects, sizes a receive buffer and
 * starts a background thread that reads into it. Each read is passed to Network.GameRecv, which
 * consumes whole packets and updates PacketCounter. Unconsumed bytes move to the buffer's start
 * and the next read appends after them. The thread stops when the socket closes, a read fails or
 * parsing sets Disconnect. Failures in connecting or sending are reported through Disconnect and
 * DisconnectReason rather than thrown.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Helper;
using Helper.Timing;
using System.Drawing;

namespace MageLauncher
{
    public class ServerConnection
    {
        private struct SendCallbackSyncResult
        {
            public ServerConnection Server;

            public SendCallbackSyncResult(ServerConnection server)
            {
                Server = server;
            }
        }
        /// <summary>
        /// A 1-microsecond Poll reports readable both when data is waiting and when the peer has
        /// closed. So the socket counts as connected if it is not readable or still has bytes
        /// available; a SocketException counts as disconnected.
        /// </summary>
        private bool Connected
        {
            get
            {
                try
                {
                    return !TcpClient.Client.Poll(1, SelectMode.SelectRead) || TcpClient.Available != 0;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
        private readonly Thread ProcessReceiveThread;
        public readonly TcpClient TcpClient;
        /// <summary>
        /// Sequence number expected on the next incoming packet, checked and advanced by
        /// Network.GameRecv; 0 means the next packet's number is adopted.
        /// </summary>
        public int PacketCounter;

        public readonly string IpAddress;
        public int Ping;
        private const int MaxPing = 500;
        private const int PingSampleCount = 6;
        /// <summary>
        /// Expected milliseconds between IsPingSpiking calls; the excess over this spacing is what
        /// counts as ping.
        /// </summary>
        private const int PingInterval = 4000;

        public uint LastHeartbeat;
        private uint _lastHeartbeat;

        private readonly Interval _pingInterval;
        private long _pingTime;
        private int _pingSamples;
        public bool PingInitialized;

        public bool Disconnect;
        public string DisconnectReason;

        /// <summary>
        /// Sized to the socket's receive buffer size; carried-over partial packets occupy its start
        /// between reads.
        /// </summary>
        private readonly byte[] _receiveBuffer;

        public short PlayerId;
        public int AccountId;
        public string Username;

        public bool IsLoggedIn { get { return AccountId > 0; } }

        /// <summary>
        /// The first call after PingInitialized is cleared only resets the timer. The next six
        /// calls each add the time since the previous call. The call after that averages the excess
        /// over PingInterval: a 27,006 ms total gives (27006 - 24000) / 6 = 501, above MaxPing, so
        /// it returns true. That call's own interval is not added, and sampling restarts.
        /// </summary>
        private bool IsPingSpiking
        {
            get
            {
                if (!PingInitialized)
                {
                    _pingTime = 0;
                    _pingSamples = 0;
                    _pingInterval.Reset();

                    PingInitialized = true;
                }
                else
                {
                    if (_pingSamples < PingSampleCount)
                    {
                        _pingTime += _pingInterval.ElapsedMilliseconds;
                        _pingSamples++;
                    }
                    else
                    {
                        Ping = (int) ((_pingTime - PingInterval*PingSampleCount)/PingSampleCount);

                        _pingSamples = 0;
                        _pingTime = 0;

                        if (Ping > MaxPing) return true;
                    }

                    _pingInterval.Reset();
                }
                return false;
            }
        }

        /// <summary>
        /// Connects synchronously to a fixed endpoint. On failure the client is closed, Disconnect
        /// is set, the receive thread never starts, and readonly members after the failing step
        /// stay unassigned.
        /// </summary>
        public ServerConnection()
        {
            try
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage("Server Connection Started....", Color.Aqua);
                TcpClient = new TcpClient();
                TcpClient.NoDelay = true;
                TcpClient.Connect("127.0.0.1", 10600);
                ProcessReceiveThread = new Thread(ProcessReceive) { IsBackground = true };

                _receiveBuffer = new byte[TcpClient.ReceiveBufferSize];

                IpAddress = ((System.Net.IPEndPoint)TcpClient.Client.RemoteEndPoint).Address.ToString();

                Disconnect = false;
                DisconnectReason = Properties.Resources.String_Disconnect;

                Ping = 0;
                _pingInterval = new Interval();
                _pingTime = 0;
                _pingSamples = 0;
                PingInitialized = false;

                // The thread starts last because ProcessReceive uses the buffer and disconnect
                // state as soon as it runs.
                ProcessReceiveThread.Start();
            }
            catch (Exception ex)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage(string.Format("Server Connection Exception! Connection Failed. [{0}]", ex.Message), Color.Red);
                // TcpClient is null here if its creation threw, hence the null-conditional call.
                TcpClient?.Close();
                DisconnectReason = ex.Message;
                Disconnect = true;
            }
        }

        public void SendToServer(MemoryStream inStream)
        {
            try
            {
                var packet = new Packet(inStream);

                TcpClient.Client.BeginSend(packet.PacketData, 0, packet.PacketData.Length,
                    SocketFlags.None, SendCallback, new SendCallbackSyncResult(this));
            }
            catch (Exception)
            {
                DisconnectReason = "Send (Stream) Error";
                Disconnect = true;
            }
        }

        public void SendToServer(Packet packet)
        {
            try
            {
                TcpClient.Client.BeginSend(packet.PacketData, 0, packet.PacketData.Length,
                    SocketFlags.None, SendCallback, new SendCallbackSyncResult(this));
            }
            catch (Exception)
            {
                DisconnectReason = "Send (Byte) Error";
                Disconnect = true;
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                TcpClient.Client.EndSend(ar);
            }
            catch (Exception)
            {
                DisconnectReason = "SendCallback Error";
                Disconnect = true;
            }
        }

        private void ProcessReceive()
        {
            try
            {
                var resume = 0;
                while (Connected)
                {
                    if (Connected)
                    {
                        Program.MainForm.GlobalChatLogBox.WriteMessage("ProcessReceive() Connected....", Color.Red);

                        int count;

                        try
                        {
                            // Reads into the space after the bytes carried over from the previous
                            // pass; a return of 0 means the peer closed the connection.
                            count = TcpClient.Client.Receive(_receiveBuffer, resume, _receiveBuffer.Length - resume, SocketFlags.None);
                            if (count == 0)
                            {
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            Program.MainForm.GlobalChatLogBox.WriteMessage(string.Format("[ProcessReceive] Connected, Player: {0}, Function: {1}, Message: {2}, Trace: {3}",
                                Username, e.TargetSite, e.Message, Helper.ExtException.GetStackTrace(e)), Color.Red);
                            break;
                        }

                        Program.MainForm.GlobalChatLogBox.WriteMessage(string.Format("[ProcessReceive] Bytes Received:{0}", count), Color.Red);

                        // GameRecv sees the carried-over bytes and the new ones as one block and
                        // returns how many it consumed.
                        var processed = Network.GameRecv(this, _receiveBuffer, count + resume);

                        // Example: 16 carried-over bytes plus 50 received, with 34 consumed, leave
                        // 32 bytes, which are copied from offset 34 to the start and read after
                        // next time.
                        if (count + resume != processed)
                        {
                            resume = (count + resume) - processed;
                            Array.Copy(_receiveBuffer, processed, _receiveBuffer, 0, resume);
                        }
                        else
                        {
                            resume = 0;
                        }

                        // Checked after parsing, so a sequence error found by GameRecv ends the
                        // loop even while the socket is still connected.
                        if (Disconnect)
                        {
                            Program.MainForm.GlobalChatLogBox.WriteMessage("Connection to chat server lost.", Color.Red);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage(string.Format("[ProcessReceive] , Player: {0}, Function: {1}, Message: {2}, Trace: {3}",
                    Username, e.TargetSite, e.Message, Helper.ExtException.GetStackTrace(e)), Color.Red);
            }
        }

        public void Heartbeat(uint time)
        {
            LastHeartbeat = time;
        }
    }
}
