using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace CoreLib.Exceptions;

/// <summary>
/// 錯誤檢查工具。
/// </summary>
public static class ThrowHelper
{
    /// <summary>
    /// 檢查是否起始為空字元。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckStartWhitespaceChars(string value, string errorMessage)
    {
        // Any leading whitespace makes the trimmed copy differ, so " 5" fails while "5" passes; an
        // empty string passes because trimming leaves it unchanged.
        if (!value.Equals(value.TrimStart()))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否結束為空字元。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckEndWhitespaceChars(string value, string errorMessage)
    {
        // Same rule for trailing whitespace: "5 " fails; a null value throws
        // NullReferenceException here rather than VerifyException.
        if (!value.Equals(value.TrimEnd()))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否起始和結束為空字元。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckStartEndWhitespaceChars(string value, string errorMessage)
    {
        // Leading whitespace is checked first, so a value with whitespace at both ends fails on
        // the first check; both checks throw the same message.
        CheckStartWhitespaceChars(value, errorMessage);
        CheckEndWhitespaceChars(value, errorMessage);
    }

    /// <summary>
    /// 檢查是否為數字。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <returns>數字。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static double CheckNumber(this string value, string errorMessage)
    {
        // double.TryParse would accept surrounding whitespace on its own, so it is rejected here
        // first to keep " 3.5" out.
        CheckStartEndWhitespaceChars(value, errorMessage);
        if (!double.TryParse(value, out double v))
        {
            throw new VerifyException(errorMessage);
        }
        return v;
    }

    /// <summary>
    /// 檢查是否IP網址。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="allowEmpty">容許空 true 容許, false 不容許。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckIpAddress(string value, string errorMessage, bool allowEmpty = false)
    {
        // Only the exact empty string is treated as empty; whitespace-only input such as " " goes
        // on and fails the whitespace check.
        if (string.Empty.Equals(value))
        {
            if (allowEmpty)
            {
                return;
            }
            throw new VerifyException(errorMessage);
        }
        CheckStartEndWhitespaceChars(value, errorMessage);
        // Plain integers such as "3232235521" would be accepted by IPAddress.TryParse as a packed
        // address, so any whole number is rejected first.
        if (long.TryParse(value, out long _))
        {
            throw new VerifyException(errorMessage);
        }
        // Covers integers above long.MaxValue, which long.TryParse rejects but ulong.TryParse
        // accepts.
        if (ulong.TryParse(value, out ulong _))
        {
            throw new VerifyException(errorMessage);
        }
        // Requires exactly three dots, so short forms like "10.1" and IPv6 text without three dots
        // are refused before the final parse.
        if (value.Count(i => i.Equals('.')) != 3)
        {
            throw new VerifyException(errorMessage);
        }
        if (!IPAddress.TryParse(value, out _))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否NULL。
    /// </summary>
    /// <typeparam name="T">驗證的值類型。</typeparam>
    /// <param name="value">驗證的值。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckNull<T>(this T value, string errorMessage)
    {
        // For a non-nullable value type T this comparison is never true, so the check only has
        // effect for reference and nullable types.
        if (value == null)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否NULL。
    /// </summary>
    /// <param name="value">驗證的值。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckNull([NotNull] this string value, string errorMessage)
    {
        if (value == null)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否是空的。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckNullOrEmpty
    (
        [NotNull]
        this string value, string errorMessage
    )
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否是空的。
    /// </summary>
    /// <param name="values">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckNullOrEmpty(string[] values, string errorMessage)
    {
        // The array fails only when every item is null or empty; one non-empty item is enough to
        // pass. An empty array therefore always fails.
        var all = true;
        foreach (var item in values)
        {
            if (!string.IsNullOrEmpty(item))
            {
                all = false;
                break;
            }
        }
        if (all)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查最大長度。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="max">最大長度。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckLengthMax
    (
        [NotNull] string value, string errorMessage,
        int max
    )
    {
        // The null check comes first so a null value gives VerifyException; the null-conditional
        // on the next line then never sees null.
        CheckNull(value, errorMessage);
        if (value?.Length > max)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查最小長度。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小長度。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckLengthMin
    (
        [NotNull] string value, string errorMessage,
        int min
    )
    {
        // Same ordering as the maximum check: null is reported as a validation failure before the
        // length is compared.
        CheckNull(value, errorMessage);
        if (value?.Length < min)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查長度範圍。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小長度。</param>
    /// <param name="max">最大長度。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckLength
    (
        string value, string errorMessage,
        int min, int max
    )
    {
        // Both bounds are inclusive: with min 2 and max 4, lengths 2, 3 and 4 pass.
        CheckLengthMin(value, errorMessage, min);
        CheckLengthMax(value, errorMessage, max);
    }

    /// <summary>
    /// 檢查字元。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="characters">檢查的<see cref="Characters"/>。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckCharacter
    (
        string value, string errorMessage,
        Characters characters
    )
    {
        // Each allowed group becomes an inclusive range of UTF-16 code values; a character passes
        // if it falls in any range. Letters, which is 1|2, adds both letter ranges.
        var cs = new List<(int s, int e)>();
        if (characters.HasFlag(Characters.UppercaseLetters)) { cs.Add((65, 90)); }
        if (characters.HasFlag(Characters.LowercaseLetters)) { cs.Add((97, 122)); }
        if (characters.HasFlag(Characters.Numbers)) { cs.Add((48, 57)); }
        if (characters.HasFlag(Characters.Underline)) { cs.Add((95, 95)); }
        if (characters.HasFlag(Characters.MinusSign)) { cs.Add((45, 45)); }
        if (characters.HasFlag(Characters.DecimalPoint)) { cs.Add((46, 46)); }
        if (characters.HasFlag(Characters.Asterisk)) { cs.Add((42, 42)); }
        if (characters.HasFlag(Characters.ExclamationMark)) { cs.Add((33, 33)); }
        if (characters.HasFlag(Characters.AtSign)) { cs.Add((64, 64)); }
        if (characters.HasFlag(Characters.NumberSign)) { cs.Add((35, 35)); }
        // Compared per UTF-16 code unit, so any character outside ASCII fails. With no flags set
        // the range list is empty and every character fails, while an empty value always passes.
        var data = value.Select(i => (int)i).ToArray();
        foreach (int item in data)
        {
            var r = false;
            foreach (var c in cs)
            {
                if (item <= c.e && item >= c.s)
                {
                    r = true;
                    break;
                }
                r = false;
            }
            if (!r)
            {
                throw new VerifyException(errorMessage);
            }
        }
    }

    /// <summary>
    /// 檢查無效字元。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="invailds">無效字元。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckCharacter
    (
        string value, string errorMessage,
        params char[] invailds
    )
    {
        // Fails if any of the given characters appears anywhere in the value; with no characters
        // given nothing fails.
        if (value.IndexOfAny(invailds) > -1)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否排除
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckExclude
    (
        string value, string errorMessage,
        params string[] ranges
    )
    {
        // Exact, case-sensitive match against the listed values.
        if (ranges.Contains(value))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否包含。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckInclude
    (
        string value, string errorMessage,
        params string[] ranges
    )
    {
        // Exact, case-sensitive match; with no values listed every input fails.
        if (!ranges.Contains(value))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否為檔名。
    /// </summary>
    /// <param name="fileName">檔名。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckFileName(string fileName, string errorMessage)
    {
        // The invalid-character set comes from the current platform, so the same name can pass on
        // one OS and fail on another.
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查檔案。
    /// </summary>
    /// <param name="fileName">檔名</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckFile(string fileName, string errorMessage)
    {
        // Fails on a missing file and also on a directory path, an empty path or one the process
        // cannot access.
        if (!File.Exists(fileName))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查是否字串轉為數字。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <returns>數字。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static int CheckInt32(this string value, string errorMessage)
    {
        // Rejects surrounding whitespace that int.TryParse would otherwise accept; values outside
        // the int range fail the parse.
        CheckStartEndWhitespaceChars(value, errorMessage);
        if (!int.TryParse(value, out int v))
        {
            throw new VerifyException(errorMessage);
        }
        return v;
    }

    /// <summary>
    /// 檢查最大值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="max">最大值。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckInt32Max(int value, string errorMessage, int max, Intervals maxIntervals = default)
    {
        // Closed allows value == max; Open excludes it. With max 5, a value of 5 passes when
        // Closed and fails when Open. Unknown enum values act as Closed.
        var check = maxIntervals switch
        {
            Intervals.Closed => value > max,
            Intervals.Open => value >= max,
            _ => value > max,
        };
        if (check)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查最大值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="max">最大值。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <returns>數字。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static int CheckInt32Max(string value, string errorMessage, int max, Intervals maxIntervals = default)
    {
        var number = CheckInt32(value, errorMessage);
        CheckInt32Max(number, errorMessage, max, maxIntervals);
        return number;
    }

    /// <summary>
    /// 檢查最小值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckInt32Min(int value, string errorMessage, int min, Intervals minIntervals = default)
    {
        // Closed allows value == min; Open excludes it. With min 1, a value of 1 passes when
        // Closed and fails when Open.
        var check = minIntervals switch
        {
            Intervals.Closed => value < min,
            Intervals.Open => value <= min,
            _ => value < min,
        };
        if (check)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查最小值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <returns>數字。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static int CheckInt32Min(string value, string errorMessage, int min, Intervals minIntervals = default)
    {
        var number = CheckInt32(value, errorMessage);
        CheckInt32Min(number, errorMessage, min, minIntervals);
        return number;
    }

    /// <summary>
    /// 檢查最大最小值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <param name="max">最大值。</param>
    /// <param name="minIntervals">最小值區間。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckInt32
    (
        int value, string errorMessage,
        int min, int max,
        Intervals minIntervals = default, Intervals maxIntervals = default
    )
    {
        // The maximum is checked before the minimum; both failures carry the same message, so the
        // order does not change the outcome.
        CheckInt32Max(value, errorMessage, max, maxIntervals);
        CheckInt32Min(value, errorMessage, min, minIntervals);
    }

    /// <summary>
    /// 檢查最大最小值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <param name="max">最大值。</param>
    /// <param name="minIntervals">最小值區間。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <returns>數字。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static int CheckInt32
    (
        this string value, string errorMessage,
        int min, int max,
        Intervals minIntervals = default, Intervals maxIntervals = default
    )
    {
        // Parses the string, checks the maximum, then parses it again inside the minimum check;
        // the returned number comes from the first parse.
        var number = CheckInt32Max(value, errorMessage, max, maxIntervals);
        CheckInt32Min(value, errorMessage, min, minIntervals);
        return number;
    }

    /// <summary>
    /// 檢查是否字串轉為<see cref="double"/>。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <returns><see cref="double"/>。</returns>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static double CheckDouble(string value, string errorMessage)
    {
        CheckStartEndWhitespaceChars(value, errorMessage);
        if (!double.TryParse(value, out double v))
        {
            throw new VerifyException(errorMessage);
        }
        return v;
    }

    /// <summary>
    /// 檢查<see cref="double"/>最大值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="max">最大值。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDoubleMax(double value, string errorMessage, double max, Intervals maxIntervals = default)
    {
        // Same interval rule as the int version. A NaN value makes every comparison false, so NaN
        // passes both bounds.
        var check = maxIntervals switch
        {
            Intervals.Closed => value > max,
            Intervals.Open => value >= max,
            _ => value > max,
        };
        if (check)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查<see cref="double"/>最大值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="max">最大值。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDoubleMax(string value, string errorMessage, double max, Intervals maxIntervals = default)
    {
        CheckDoubleMax(CheckDouble(value, errorMessage), errorMessage, max, maxIntervals);
    }

    /// <summary>
    /// 檢查<see cref="double"/>最小值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDoubleMin(double value, string errorMessage, double min, Intervals minIntervals = default)
    {
        // NaN passes here as well, because NaN < min and NaN <= min are both false.
        var check = minIntervals switch
        {
            Intervals.Closed => value < min,
            Intervals.Open => value <= min,
            _ => value < min,
        };
        if (check)
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查<see cref="double"/>最小值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDoubleMin(string value, string errorMessage, double min, Intervals minIntervals = default)
    {
        CheckDoubleMin(CheckDouble(value, errorMessage), errorMessage, min, minIntervals);
    }

    /// <summary>
    /// 檢查<see cref="double"/>最大最小值。
    /// </summary>
    /// <param name="value">要檢查的數。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <param name="max">最大值。</param>
    /// <param name="minIntervals">最小值區間。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDouble
    (
        double value, string errorMessage,
        double min, double max,
        Intervals minIntervals = default, Intervals maxIntervals = default
    )
    {
        CheckDoubleMax(value, errorMessage, max, maxIntervals);
        CheckDoubleMin(value, errorMessage, min, minIntervals);
    }

    /// <summary>
    /// 檢查<see cref="double"/>最大最小值。
    /// </summary>
    /// <param name="value">要檢查的字串。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <param name="min">最小值。</param>
    /// <param name="max">最大值。</param>
    /// <param name="minIntervals">最小值區間。</param>
    /// <param name="maxIntervals">最大值區間。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckDouble
    (
        string value, string errorMessage,
        double min, double max,
        Intervals minIntervals = default, Intervals maxIntervals = default
    )
    {
        // The string is parsed twice, once for each bound; a parse failure surfaces during the
        // maximum check.
        CheckDoubleMax(value, errorMessage, max, maxIntervals);
        CheckDoubleMin(value, errorMessage, min, minIntervals);
    }

    /// <summary>
    /// 檢查陣列資料是否空陣列。
    /// </summary>
    /// <typeparam name="T">檢查資料類型。</typeparam>
    /// <param name="sources">陣列資料。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckEmpty<T>(IEnumerable<T> sources, string errorMessage)
    {
        // May enumerate the first element of a lazy sequence; a null sequence throws
        // ArgumentNullException instead of VerifyException.
        if (!sources.Any())
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查陣列內容是否符合條件。
    /// </summary>
    /// <typeparam name="T">檢查資料類型。</typeparam>
    /// <param name="sources">陣列資料。</param>
    /// <param name="predicate">檢查表示式。</param>
    /// <param name="errorMessage">錯誤訊息。</param>
    /// <exception cref="VerifyException">驗證失敗拋出例外。</exception>
    public static void CheckEmpty<T>(IEnumerable<T> sources, Func<T, bool> predicate, string errorMessage)
    {
        // Passes if at least one element matches, so an empty sequence always fails.
        if (!sources.Any(predicate))
        {
            throw new VerifyException(errorMessage);
        }
    }

    /// <summary>
    /// 檢查<see cref="Characters"/>。
    /// </summary>
    [Flags]
    public enum Characters
    {
        /// <summary>
        /// 大寫英文字母
        /// </summary>
        UppercaseLetters = 1,
        /// <summary>
        /// 小寫英文字母
        /// </summary>
        LowercaseLetters = 2,
        /// <summary>
        /// 英文字母
        /// </summary>
        Letters = 3,
        /// <summary>
        /// 數字
        /// </summary>
        Numbers = 4,
        /// <summary>
        /// 底線
        /// </summary>
        Underline = 8,
        /// <summary>
        /// 減號
        /// </summary>
        MinusSign = 16,
        /// <summary>
        /// 小數點
        /// </summary>
        DecimalPoint = 32,
        /// <summary>
        /// 星號
        /// </summary>
        Asterisk = 64,
        /// <summary>
        /// 驚嘆號
        /// </summary>
        ExclamationMark = 128,
        /// <summary>
        /// @符號
        /// </summary>
        AtSign = 256,
        /// <summary>
        /// #號
        /// </summary>
        NumberSign = 512
    }

    /// <summary>
    /// 區間類型。
    /// </summary>
    public enum Intervals
    {
        /// <summary>
        /// 閉區間 [1,5] = finc (x) {1 &lt;= x &lt;= 5}
        /// </summary>
        Closed,
        /// <summary>
        /// 開區間 (1,5) = finc (x) {1 &lt; x &lt; 5}
        /// </summary>
        Open
    }
}
