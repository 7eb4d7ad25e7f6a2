/*
 * The Modbus RTU CRC-16 (start 0xFFFF, reflected polynomial 0xA001); frames carry it low byte first.
 */
using System;

namespace Modbus.Utility
{
    public static class Crc
    {
        public static UInt16 crc16(byte[] buf, uint len)
        {
            UInt16 crc = 0xFFFF;
            for (uint i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (UInt16)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
                }
            }
            return crc;
        }
    }
}
