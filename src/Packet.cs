/*
 * Frames an outgoing payload as two length bytes from FlipBytes, a zero byte, the payload and two
 * trailing zero bytes; Function reads the payload's second byte.
 */
using System;
using System.IO;

namespace MageLauncher
{
    public class Packet
    {
        public byte[] PacketData;
        public PacketOutFunction Function;

        public Packet(MemoryStream inStream)
        {
            var outStream = new MemoryStream((int) inStream.Length + 5);

            outStream.Write(BitConverter.GetBytes(Helper.Network.NetHelper.FlipBytes((short) inStream.Length)), 0, 2);
            outStream.WriteByte(0);
            inStream.WriteTo(outStream);
            outStream.WriteByte(0);
            outStream.WriteByte(0);

            // The stream's capacity equals the bytes written, so this array is exactly the payload
            // length plus 5.
            PacketData = outStream.GetBuffer();
            Function = (PacketOutFunction) PacketData[4];
        }
    }
}
