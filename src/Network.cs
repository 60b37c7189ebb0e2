/*
 * Parses framed packets that a ServerConnection receives, and sends outgoing packets
 * asynchronously. GameRecv walks a receive buffer one frame at a time. It checks each frame's
 * marker, length and sequence number against the connection's PacketCounter, logs the payload by
 * its function byte, and returns how many bytes it consumed so the caller can keep an incomplete
 * tail. The Send overloads hand framed data to BeginSend, and report any failure only by setting
 * the connection's Disconnect flag and DisconnectReason.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Helper;
using System.Drawing;

namespace MageLauncher
{
    public static class Network
    {
        public static ServerConnection Server;
        /// <summary>
        /// Bytes of framing outside the length given in a frame header; the header's length plus
        /// this value is the whole frame size. For example, a header length of 20 gives a 34-byte
        /// frame.
        /// </summary>
        private const int PacketHeaderFooterLength = 14;

        /// <summary>
        /// The values are distinct powers of two so targets can be combined; for example, World |
        /// Tavern is 6.
        /// </summary>
        [Flags]
        public enum SendToType
        {
            None = 0,
            All = 1,
            World = 2,
            Tavern = 4,
            Table = 8,
            Arena = 16,
            Team = 32
        }

        /// <summary>
        /// Keeps two running sums modulo 256, both seeded with 126, over the bytes from position +
        /// 2 to position + length - 3, skipping two bytes at each end. The low byte of the result
        /// is the sum of sums and the high byte is the negated total of both sums. With a length of
        /// 4 or less no bytes are summed and the result is 1150 (0x047E).
        /// </summary>
        private static int GetChecksum(byte[] data, int position, int length)
        {
            var sum = 126;
            var sumOfSums = sum;

            for (var i = 2; i < length - 2; i++)
            {
                sum = (data[position + i] + sum) & 0xFF;
                sumOfSums = (sum + sumOfSums) & 0xFF;
            }

            return (sumOfSums - ((sum + sumOfSums) << 8)) & 0xFFFF;
        }

        public static int GameRecv(ServerConnection server, byte[] data, int size)
        {
            var position = 0;

            while (position < size)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage("......1", Color.Red);
                // A frame must start with this 16-bit marker; any other value stops parsing, and
                // the bytes from here on count as unconsumed.
                if (BitConverter.ToInt16(data, position) != 6939)
                {
                    break;
                }

                var length = (Helper.Network.NetHelper.FlipBytes(BitConverter.ToInt16(data, position + 2)) + PacketHeaderFooterLength);
                var packetEnd = length + position;

                Program.MainForm.GlobalChatLogBox.WriteMessage("......2", Color.Red);

                // A non-positive length, or a frame that runs past size, ends the loop, so the
                // partial frame stays in the buffer for the next receive.
                if (length <= 0 || packetEnd > size)
                {
                    break;
                }

                Program.MainForm.GlobalChatLogBox.WriteMessage("......3", Color.Red);

                var pktcnt = Helper.Network.NetHelper.FlipBytes(BitConverter.ToUInt16(data, position + 4));

                // Check for order corruption.
                if (pktcnt != server.PacketCounter)
                {
                    // On a mismatch, an expected counter of 65535 or more, or an expected 10000
                    // meeting a received 0, resets to 0. An expected 0, as before the first
                    // packet, adopts the received number. Any other mismatch disconnects. After
                    // the increment below, the next expected value is one past whatever was
                    // accepted.
                    if ((server.PacketCounter >= 65535) || ((server.PacketCounter == 10000) && (pktcnt == 0)))
                    {
                        server.PacketCounter = 0;
                    }
                    else if (server.PacketCounter == 0)
                    {
                        server.PacketCounter = pktcnt;
                    }
                    else
                    {
                        server.DisconnectReason = string.Format("Packet Order Corruption (E: {0:X4}, G: {1:X4})",
                            server.PacketCounter, pktcnt);
                        server.Disconnect = true;
                        Program.MainForm.GlobalChatLogBox.WriteMessage(server.DisconnectReason, Color.Red);

                        break;
                    }
                }
                Program.MainForm.GlobalChatLogBox.WriteMessage("......4", Color.Red);

                server.PacketCounter++;

                // The payload view starts 10 bytes into the frame and is length - 12 bytes long,
                // so for a 34-byte frame it covers bytes 10 to 31; byte 11, its second byte,
                // selects the case below.
                var inStream = new MemoryStream(data, position + 10, length - 12, false);
                Program.MainForm.GlobalChatLogBox.WriteMessage($"\n Function: {data[position + 11]}\n{BitConverter.ToString(inStream.ToArray())}", Color.Blue);

                switch (data[position + 11])
                {
                    case 0x03:
                        break;

                    case 0x04:
                        break;

                    case 0x07:
                        break;

                    case 0x0B:
                        break;

                    case 0x10:
                        break;

                    case 0x0F:
                        break;

                    case 0xB8:
                        break;

                    case 0x40:
                        Program.MainForm.GlobalChatLogBox.WriteMessage($"\n CHAT MESSAGE Function: {data[position + 11]}\n{BitConverter.ToString(inStream.ToArray())}", Color.Blue);
                        break;
                        
                    default:
                        Program.MainForm.GlobalChatLogBox.WriteMessage($"\n Function: {data[position + 11]}\n{BitConverter.ToString(inStream.ToArray())}", Color.Blue);
                        break;
                }

                inStream.Dispose();

                position += length;
            }

            return position;
        }

        /// <summary>
        /// Carries the connection through BeginSend's state argument, so the static callback knows
        /// which connection to mark on failure.
        /// </summary>
        private struct SendCallbackSyncResult
        {
            public ServerConnection Server;

            public SendCallbackSyncResult(ServerConnection server)
            {
                Server = server;
            }
        }

        /// <summary>
        /// Wraps the stream in a Packet frame first; an exception while starting the send only sets
        /// the disconnect flag.
        /// </summary>
        public static void Send(ServerConnection server, MemoryStream inStream)
        {
            try
            {
                var packet = new Packet(inStream);

                server.TcpClient.Client.BeginSend(packet.PacketData, 0, packet.PacketData.Length,
                    SocketFlags.None, SendCallback, new SendCallbackSyncResult(server));
            }
            catch (Exception)
            {
                server.DisconnectReason = "Send (Stream) Error";
                server.Disconnect = true;
            }
        }

        public static void Send(ServerConnection server, Packet packet)
        {
            try
            {
                server.TcpClient.Client.BeginSend(packet.PacketData, 0, packet.PacketData.Length,
                    SocketFlags.None, SendCallback, new SendCallbackSyncResult(server));
            }
            catch (Exception)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage("Network Send Error! Disconnecting....", Color.Red);
                server.DisconnectReason = "Send (Byte) Error";
                server.Disconnect = true;
            }
        }

        private static void SendCallback(IAsyncResult ar)
        {
            var syncResult = (SendCallbackSyncResult) ar.AsyncState;
            try
            {
                syncResult.Server.TcpClient.Client.EndSend(ar);
            }
            catch (Exception)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage("Network SendCallback Error! Disconnecting....", Color.Red);
                syncResult.Server.DisconnectReason = "SendCallback Error";
                syncResult.Server.Disconnect = true;
            }
        }
    }
}
