/*
 * Tests the chat-server networking over a real loopback socket. Each test starts a TcpListener on
 * port 10600 and creates a ServerConnection, whose constructor connects there. The test then
 * accepts that socket as the server's end. ServerPacket builds incoming frames, so the tests can
 * check how Network.GameRecv consumes whole packets, leaves a partial one, rejects a bad header
 * and disconnects on an out-of-order counter. The sending tests compare the bytes sent with the
 * expected framing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MageLauncher.Tests
{
    public sealed class NetworkTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 10600);
        private readonly Socket _client;
        private readonly MainForm _form = Launcher.NewMainForm();
        private readonly ServerConnection _server;

        public NetworkTests()
        {
            _listener.Start();
            _server = new ServerConnection();
            // AcceptSocket blocks until the ServerConnection created just above connects, so the
            // listener has to be started first.
            _client = _listener.AcceptSocket();
            // Receives in the tests fail after five seconds instead of hanging.
            _client.ReceiveTimeout = 5000;
        }

        public void Dispose()
        {
            // xUnit creates a new instance for each test, so the port must be released here for
            // the next constructor.
            _client.Close();
            _listener.Stop();
            _form.Dispose();
        }

        /// <summary>
        /// A packet as the chat server sends it: header, big-endian length and counter, payload from +10, two closing bytes.
        /// </summary>
        private static byte[] ServerPacket(ushort counter, byte function, params byte[] text)
        {
            var payload = new byte[] { 0, function }.Concat(text).ToArray();
            // The packet is twelve bytes longer than the payload: ten bytes in front of it and two
            // zero closing bytes after it.
            var packet = new byte[payload.Length + 12];

            packet[0] = 0x1B;
            packet[1] = 0x1B;
            // The length leaves out the payload's two leading bytes, and byte 2 stays zero as its
            // high byte; for example, function 0x40 with text 0x48 0x69 makes a 4-byte payload and
            // a length of 2.
            packet[3] = (byte) (payload.Length - 2);
            packet[4] = (byte) (counter >> 8);
            packet[5] = (byte) counter;
            payload.CopyTo(packet, 10);

            return packet;
        }

        [Fact]
        public void PacketFramesThePayload()
        {
            var packet = new Packet(new MemoryStream(new byte[] { 0x01, 0x40, 0x41 }));

            Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x01, 0x40, 0x41, 0x00, 0x00 }, packet.PacketData);
            // The function equals the payload's second byte, 0x40.
            Assert.Equal((PacketOutFunction) 0x40, packet.Function);
        }

        [Fact]
        public void GameRecvConsumesWholePacketsAndKeepsThePartOne()
        {
            var first = ServerPacket(0, 0x40, 0x48, 0x69);
            var second = ServerPacket(1, 0x07);
            // The third packet is cut to its first five bytes, so only the first two packets'
            // length should be reported as consumed.
            var data = first.Concat(second).Concat(ServerPacket(2, 0x40).Take(5)).ToArray();

            Assert.Equal(first.Length + second.Length, Network.GameRecv(_server, data, data.Length));
            // Counters 0 and 1 were accepted, so the next expected counter is 2.
            Assert.Equal(2, _server.PacketCounter);
            // Logged as the function in decimal, a newline, and then the payload bytes from offset
            // 10 in hyphenated hex.
            Assert.Contains("CHAT MESSAGE Function: 64\n00-40-48-69", _form.GlobalChatLogBox.Text);
            Assert.Contains("Function: 7\n00-07", _form.GlobalChatLogBox.Text);
        }

        [Fact]
        public void GameRecvStopsAtAWrongHeader()
        {
            var data = ServerPacket(0, 0x40);
            // Zeroing the first 0x1B header byte means nothing is consumed and the counter stays
            // the same.
            data[0] = 0;

            Assert.Equal(0, Network.GameRecv(_server, data, data.Length));
            Assert.Equal(0, _server.PacketCounter);
        }

        [Fact]
        public void GameRecvDisconnectsOnACounterOutOfOrder()
        {
            var data = ServerPacket(7, 0x40);
            // The expected counter is 5 but 7 arrives, so nothing is consumed, Disconnect is set
            // and the reason shows both counters as four digits.
            _server.PacketCounter = 5;

            Assert.Equal(0, Network.GameRecv(_server, data, data.Length));
            Assert.True(_server.Disconnect);
            Assert.Equal("Packet Order Corruption (E: 0005, G: 0007)", _server.DisconnectReason);
        }

        [Fact]
        public void ServerConnectionLogsWhatTheServerSends()
        {
            _client.Send(ServerPacket(0, 0x40, 0x48));

            // WaitFor keeps handling window messages, which any chat-log write marshalled to the
            // UI thread by ChatLogBox needs before it shows up.
            Assert.True(Launcher.WaitFor(() => _form.GlobalChatLogBox.Text.Contains("CHAT MESSAGE Function: 64\n00-40-48")));
        }

        [Fact]
        public void SentPacketsArriveAtTheServer()
        {
            var payload = new byte[] { 0x01, 0x40, 0x41 };
            var received = new byte[16];

            // The same payload is sent twice, through SendToServer and as a Packet through
            // Network.Send; both must produce the same 8 bytes, so 16 are read.
            _server.SendToServer(new MemoryStream(payload));
            Network.Send(_server, new Packet(new MemoryStream(payload)));

            var count = 0;
            // TCP may deliver the bytes in pieces, so reading loops until all 16 have arrived.
            while (count < 16)
            {
                count += _client.Receive(received, count, 16 - count, SocketFlags.None);
            }
            Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x01, 0x40, 0x41, 0x00, 0x00 }, received.Take(8));
            Assert.Equal(received.Take(8), received.Skip(8));
        }
    }
}
