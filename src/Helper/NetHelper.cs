/*
 * Swaps the two bytes of a 16-bit value, signed or unsigned; for example, 0x1234 becomes 0x3412.
 */
namespace Helper.Network
{
    public static class NetHelper
    {
        public static short FlipBytes(short value)
        {
            return (short) FlipBytes((ushort) value);
        }

        public static ushort FlipBytes(ushort value)
        {
            return (ushort) ((value << 8) | (value >> 8));
        }
    }
}
