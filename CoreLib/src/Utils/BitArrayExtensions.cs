/*
 * Packs a BitArray into a byte array, padding it to a whole number of bytes with false bits placed
 * either before or after the existing bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib.Utils
{
    public static class BitArrayExtensions
    {
        public static byte[] ConvertToBytes(this System.Collections.BitArray bits, bool padLeftZero = false)
        {
            var thisBits = bits.Cast<bool>();
            // Example: 10 bits get 6 padding bits. With padLeftZero the padding comes first and
            // the original bits move up by 6 positions.
            if (bits.Count % 8 != 0)
                thisBits = padLeftZero ? Enumerable.Range(0, 8 - bits.Count % 8).Select(i => false).Concat(thisBits) : thisBits.Concat(Enumerable.Range(0, 8 - bits.Count % 8).Select(i => false));
            var bits2 = new System.Collections.BitArray(thisBits.ToArray());
            int byteCount = bits2.Count / 8;
            var bytes = (byte[])Array.CreateInstance(typeof(byte), byteCount);
            // CopyTo puts bit 0 into the least significant bit of byte 0.
            bits2.CopyTo(bytes, 0);
            return bytes;
        }
    }
}
