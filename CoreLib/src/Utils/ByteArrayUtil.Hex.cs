namespace CoreLib.Utils
{
    public static partial class ByteArrayUtil
    {
        /// <summary>Each byte as two upper-case hex digits, joined by the separator; "[]" when empty.</summary>
        public static string ToSimpleHexString(this ReadOnlySpan<byte> bytes, string separator)
        {
            if (bytes.IsEmpty)
                return "[]";
            return string.Join(separator, bytes.ToArray().Select(b => b.ToString("X2")));
        }
    }
}
