/*
 * Byte order helpers for Modbus frames: registers are big-endian words, a double word is two
 * registers with the high one first, and the function 65 frames carry 4-byte values low byte first.
 */
using System;

namespace Modbus.Utility
{
    public static class Convert
    {
        public static UInt16 GetWord(byte[] buf, int offset)
        {
            return (UInt16)((buf[offset] << 8) | buf[offset + 1]);
        }

        public static UInt32 GetDWord(byte[] buf, int offset)
        {
            return ((UInt32)GetWord(buf, offset) << 16) | GetWord(buf, offset + 2);
        }

        // 4 байта, младший первым (функция 65)
        public static int GetDWordInd(byte[] buf, int offset)
        {
            return buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24);
        }

        public static byte[] GetByte(int val)
        {
            return new byte[] { (byte)val, (byte)(val >> 8), (byte)(val >> 16), (byte)(val >> 24) };
        }
    }
}
