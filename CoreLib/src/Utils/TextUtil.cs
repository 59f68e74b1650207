/*
 * String helpers: escaping control characters, normalising and formatting MAC addresses, MD5 hex
 * digests, hex string and byte array conversions, IPv4 formatting, and a width-style length count.
 * The MAC helpers come in pairs in which the throwing variant wraps the Try variant. Both MD5
 * overloads share a rented buffer from MemoryPool.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CoreLib.Utils;

public static class TextUtil
{
    public static string LOG_PLACEHOLDER = "***";

    /// <summary>
    /// Pairs of a control character and its two-character backslash form, shared by
    /// ReplaceToEscapes and ReplaceEscapes in opposite directions.
    /// </summary>
    private static (string, string)[] Escapes = new (string, string)[]
    {
        ("\r", "\\r"),
        ("\n", "\\n"),
        ("\t", "\\t"),
    };

    public static string ReplaceToEscapes(string text)
    {
        var t = text;
        foreach (var i in Escapes)
        {
            t = t.Replace(i.Item1, i.Item2);
        }

        return t;
    }

    /// <summary>
    /// Any existing backslash-r, backslash-n or backslash-t sequence in the text is also turned
    /// into the control character, including one that was never produced by ReplaceToEscapes.
    /// </summary>
    public static string ReplaceEscapes(string text)
    {
        var t = text;
        foreach (var i in Escapes)
        {
            t = t.Replace(i.Item2, i.Item1);
        }

        return t;
    }

    /// <summary>
    /// Any exception during decoding or escaping, for example from an encoding that throws on
    /// invalid bytes, yields null instead of propagating.
    /// </summary>
    public static string? BytesToToEscapes(byte[] bytes, Encoding encoding)
    {
        try
        {
            return ReplaceToEscapes(encoding.GetString(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <exception cref="ArgumentException"></exception>
    public static string WashingMacString(string mac)
    {
        if (TryWashingMacString(mac, out var s))
        {
            return s;
        }

        throw new ArgumentException("wash mac invalid!", nameof(mac));
    }

    /// <exception cref="ArgumentNullException"></exception>
    public static bool TryWashingMacString(string mac, out string? output)
    {
        if (string.IsNullOrEmpty(mac))
        {
            throw new ArgumentNullException(nameof(mac));
        }

        var macSpan = mac.ToUpper().AsSpan();
        // The rented buffer may be longer than requested. Only the first length characters are
        // meaningful, and length can never exceed the input length.
        using var memoryOwner = MemoryPool<char>.Shared.Rent(macSpan.Length);
        var length = 0;
        for (var i = 0; i < macSpan.Length; i++)
        {
            if ((macSpan[i] <= '9' && macSpan[i] >= '0') ||
                (macSpan[i] <= 'F' && macSpan[i] >= 'A') ||
                (macSpan[i] <= 'f' && macSpan[i] >= 'a'))
            {
                var memory = memoryOwner.Memory;
                var span = memory.Span;
                span[length++] = macSpan[i];
            }
        }

        if (length == 12)
        {
            var memory = memoryOwner.Memory;
            memory = memory.Slice(0, length);
            output = new string(memory.ToArray());
            return true;
        }

        output = null;
        return false;
    }

    /// <summary>
    /// 将没有任何分割的MAC地址转换成分割好的
    /// </summary>
    /// <param name="mac"></param>
    /// <param name="separator"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public static string FriendlyMacAddress(string mac, string separator = ":")
    {
        if (string.IsNullOrEmpty(mac))
        {
            throw new ArgumentNullException(nameof(mac));
        }

        if (string.IsNullOrEmpty(separator))
        {
            throw new ArgumentNullException(nameof(separator));
        }

        // Any input rejected by TryFriendlyMacAddress surfaces here as ArgumentException.
        if (TryFriendlyMacAddress(mac, out var s, separator))
        {
            return s;
        }

        throw new ArgumentException("mac invalid!", nameof(mac));
    }

    /// <exception cref="ArgumentException"></exception>
    public static bool TryFriendlyMacAddress(string mac, out string? output, string separator = ":")
    {
        if (string.IsNullOrEmpty(mac))
        {
            output = null;
            return false;
        }

        if (string.IsNullOrEmpty(separator))
        {
            output = null;
            return false;
        }

        // Expects the 12 hex digits with no separators. Wrong length or an empty argument returns
        // false, but a 12-character input containing a non-hex character throws.
        var macSpan = mac.AsSpan();
        if (macSpan.Length != 12)
        {
            output = null;
            return false;
        }

        for (var i = 0; i < macSpan.Length; i++)
        {
            if (macSpan[i] <= '9' && macSpan[i] >= '0') continue;
            if (macSpan[i] <= 'F' && macSpan[i] >= 'A') continue;
            if (macSpan[i] <= 'f' && macSpan[i] >= 'a') continue;
            throw new ArgumentException("mac invalid!", nameof(mac));
        }

        var separatorSpan = separator.AsSpan();
        // Holds the 12 digits plus 5 separators. For ":" the result "AA:BB:CC:DD:EE:FF" is 17
        // characters, and the letter case of the input is kept.
        using var memoryOwner = MemoryPool<char>.Shared.Rent(separator.Length * 5 + 18);
        int currentLength = 0;
        for (var i = 0; i < 6; i++)
        {
            var macPart = macSpan.Slice(i * 2, 2);
            var memory = memoryOwner.Memory;
            var span = memory.Span;
            macPart.CopyTo(span.Slice(currentLength));
            currentLength += 2;
            if (i + 1 < 6)
            {
                memory = memoryOwner.Memory;
                span = memory.Span;
                separatorSpan.CopyTo(span.Slice(currentLength));
                currentLength += separatorSpan.Length;
            }
        }

        var memory1 = memoryOwner.Memory;
        memory1 = memory1.Slice(0, currentLength);
        output = new string(memory1.ToArray());
        return true;
    }

    /// <exception cref="Exception"></exception>
    public static IMemoryOwner<byte> ComputeMD5(string content)
    {
        using var md5 = MD5.Create();
        var owner = MemoryPool<byte>.Shared.Rent(16);
        if (md5.TryComputeHash(Encoding.UTF8.GetBytes(content).AsSpan(), owner.Memory.Span, out var _))
        {
            return owner;
        }

        throw new Exception("gen md5 failed");
    }

    public static string ComputeMD5(string content, bool toUpper, bool eightBytes)
    {
        using var owner = ComputeMD5(content);
        Span<byte> span;
        if (eightBytes)
        {
            // With eightBytes set, the middle eight hash bytes (offsets 4 to 11) are formatted,
            // giving 16 hex characters.
            span = owner.Memory.Span.Slice(4, 8);
        }
        else
        {
            span = owner.Memory.Span;
        }

        return string.Join("", span.ToArray().Select(i => i.ToString(toUpper ? "X2" : "x2")));
    }

    public static byte[] HexStrTobyte(string hexString)
    {
        // Spaces are ignored. For an odd length, the padding space makes the last pair "C " (for
        // example), which is trimmed and parsed as one digit, so "ABC" gives 0xAB, 0x0C. Non-hex
        // characters throw FormatException.
        hexString = hexString.Replace(" ", "");
        if ((hexString.Length % 2) != 0)
            hexString += " ";
        byte[] returnBytes = new byte[hexString.Length / 2];
        for (int i = 0; i < returnBytes.Length; i++)
            returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2).Trim(), 16);
        return returnBytes;
    }

    public static bool IsHexadecimal(string str)
    {
        str = str.Replace(" ", "");
        // The pattern needs at least one hex digit, so an empty or all-space string returns false.
        Regex reg = new Regex("^[0-9A-Fa-f]+$");
        return reg.IsMatch(str);
    }

    public static string byteArryToIP(byte[] ipbyte, bool low)
    {
        string ip = "";
        try
        {
            if (ipbyte.Length == 4)
            {
                // With low set, the four bytes are reversed first; for example, 1,0,168,192
                // becomes 192.168.0.1. Any length other than 4, or any exception, returns an empty
                // string.
                if (low == true)
                    ip = new IPAddress(ipbyte.Reverse().AsEnumerable().ToArray()).ToString();
                else
                    ip = new IPAddress(ipbyte).ToString();
            }
        }
        catch { }
        return ip;
    }

    public static string ByteToHexStr(byte[] bytes)
    {
        string returnStr = "";
        if (bytes != null)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits followed by a space, so the result
                // keeps a trailing space; for example, 0x0A, 0xFF gives "0A FF ".
                returnStr += bytes[i].ToString("X2") + " ";
            }
        }
        return returnStr;
    }

    public static string ConvertHexToString(string HexValue, string? separator = null)
    {
        HexValue = HexValue.Replace(" ", "");
        StringBuilder StrValue = new StringBuilder();

        try
        {
            if (separator != null)
                HexValue = HexValue.Replace(separator, string.Empty);
            // Every two hex digits become one character with that code, so "48 69" gives "Hi". An
            // odd digit count or a non-hex pair throws inside the try, and the method returns an
            // empty string.
            while (HexValue.Length > 0)
            {
                StrValue.Append(Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString());
                HexValue = HexValue.Substring(2);
            }
        }
        catch
        {
            return "";
        }
        return StrValue.ToString();
    }

    public static int GetStringUniLength(this string value)
    {
        int unicodeLen = 0;
        foreach (var c in value)
        {
            // Counts each UTF-16 code unit above 127 as 2 and every other unit as 1, so "ab中"
            // gives 4.
            if (c > 127) unicodeLen += 2;
            else unicodeLen++;
        }

        return unicodeLen;
    }
}
