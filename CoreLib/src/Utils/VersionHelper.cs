/*
 * Compares dotted numeric version strings part by part, treating missing trailing parts as 0.
 */
using System;
using System.Linq;

namespace CoreLib.Utils;

public static class VersionHelper
{
    /// <summary>
    /// Leading V or v characters are stripped and each dot-separated part is parsed with int.Parse.
    /// A non-numeric or empty part throws FormatException. "1.2" vs "1.2.0" returns 0, "v1.10" vs
    /// "1.9" returns 1, and the result is always -1, 0 or 1.
    /// </summary>
    public static int Compare(string version1, string version2)
    {
        string? v1 = version1;
        if (version1.StartsWith("V", StringComparison.OrdinalIgnoreCase))
        {
            v1 = version1.TrimStart('V', 'v');
        }

        string? v2 = version2;
        if (version2.StartsWith("V", StringComparison.OrdinalIgnoreCase))
        {
            v2 = version2.TrimStart('V', 'v');
        }

        var vp1 = v1?.Split('.').Select(i => int.Parse(i)).ToArray() ?? Array.Empty<int>();
        var vp2 = v2?.Split('.').Select(i => int.Parse(i)).ToArray() ?? Array.Empty<int>();

        var maxLen = Math.Max(vp1.Length, vp2.Length);
        for (int i = 0; i < maxLen; i++)
        {
            // A part beyond the end of the shorter version counts as 0.
            var n1 = vp1.Length > i ? vp1[i] : 0;
            var n2 = vp2.Length > i ? vp2[i] : 0;
            if (n1 > n2)
            {
                return 1;
            }
            else if (n1 != n2)
            {
                return -1;
            }
        }

        return 0;
    }
}
