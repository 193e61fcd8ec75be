// Stands in for Unity Netcode for GameObjects (Unity.Netcode): BytePacker, writing integers in a variable-length packed form.
namespace Unity.Netcode
{
    public static class BytePacker
    {
        /// Zig-zag maps the sign into the low bit, then seven bits go per byte, low bits first, the high bit set while more follow.
        public static void WriteValueBitPacked(FastBufferWriter writer, int value)
        {
            uint rest = (uint)((value << 1) ^ (value >> 31));
            while (rest >= 0x80)
            {
                writer.WriteValueSafe((byte)(rest | 0x80));
                rest >>= 7;
            }
            writer.WriteValueSafe((byte)rest);
        }
    }
}
