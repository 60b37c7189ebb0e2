/*
 * Declares a byte-backed enum that types the function code read from a packet's payload.
 */
namespace MageLauncher
{
    public enum PacketOutFunction : byte
    {
    }
}
