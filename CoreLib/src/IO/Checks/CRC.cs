/*
 * Computes and checks the Modbus CRC-16: start at 0xFFFF, take each byte least significant bit
 * first with the reflected polynomial 0xA001, and apply no final XOR.
 */
using System;

namespace CoreLib.IO.Checks
{
    public static class CRC
    {
        public static ushort Calculate16Modbus(ReadOnlySpan<byte> bytes)
        {
            ushort cs = 0xFFFF;
            foreach (var b in bytes)
            {
                cs ^= b;
                for (var i = 0; i < 8; i++)
                {
                    if ((cs & 1) != 0)
                    {
                        cs = (ushort)(cs >> 1);
                        cs = (ushort)(cs ^ 0xA001);
                    }
                    else
                    {
                        cs = (ushort)(cs >> 1);
                    }
                }
            }
            return cs;
        }

        /// <summary>
        /// The comparison is on the numeric value, so turning the two checksum bytes of a frame
        /// into a ushort in the right byte order is left to the caller.
        /// </summary>
        public static bool Check16Modbus(ReadOnlySpan<byte> bytes, ushort csExpect)
        {
            return Calculate16Modbus(bytes) == csExpect;
        }
    }
}
