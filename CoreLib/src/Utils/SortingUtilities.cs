/*
 * Natural ("logical") string ordering, in which runs of digits compare by numeric value. For
 * example, "file2" sorts before "file10". StringLogicalComparer.Compare walks both strings
 * together; when both positions hold digits it calls CompareNum, which uses ScanNumEnd to measure
 * each digit run. CompareNum then moves both indexes to the end of those runs, and the main loop
 * resumes from there. NumericComparer and NumericStringComparer adapt this static method to
 * IComparer and IComparer<string>.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CoreLib.Utils
{
    public class StringLogicalComparer
    {
        /// <summary>
        /// Ordering rules: null sorts before empty, and empty before anything else. A string whose
        /// first character is not a letter or digit sorts before one whose first character is.
        /// Within the strings, symbols come before digits, digits come before letters, letters
        /// compare case-insensitively, and symbols compare by character code.
        /// </summary>
        public static int Compare(string s1, string s2)
        {
            // If both strings are null then check no further.
            if (s1 == null && s2 == null)
            {
                return 0;
            }

            if (s1 == null)
            {
                return -1;
            }

            if (s2 == null)
            {
                return 1;
            }

            // If both strings are empty then they are the same.
            if (s1.Equals(string.Empty) && s2.Equals(string.Empty))
            {
                return 0;
            }

            if (s1.Equals(string.Empty))
            {
                return -1;
            }

            if (s2.Equals(string.Empty))
            {
                return 1;
            }

            // If one of the strings is an alphanumeric 
            // and the other one is not then the non-alphanumeric is always first.
            bool s1IsAlphaNum = char.IsLetterOrDigit(s1, 0);
            // Both strings are known to be non-empty here, so index 0 is valid.
            bool s2IsAlphaNum = char.IsLetterOrDigit(s2, 0);
            if (s1IsAlphaNum && !s2IsAlphaNum)
            {
                return 1;
            }

            if (!s1IsAlphaNum && s2IsAlphaNum)
            {
                return -1;
            }

            int i1 = 0;
            int i2 = 0;
            int retval = 0;

            // i1 and i2 always point at valid characters at the top of the loop, because the
            // end-of-string checks below return before either could run past its string.
            do
            {
                bool s1IsDigit = char.IsDigit(s1, i1);
                bool s2IsDigit = char.IsDigit(s2, i2);

                if (!s1IsDigit && !s2IsDigit)
                {
                    var s1Letter = Char.IsLetter(s1, i1);
                    var s2Letter = Char.IsLetter(s2, i2);

                    if ((s1Letter && s2Letter) || (!s1Letter && !s2Letter))
                    {
                        if (s1Letter && s2Letter)
                        {
                            // Lowercasing makes "B" and "b" tie, and the scan then moves on to the
                            // next character.
                            retval = Char.ToLower(s1[i1]).CompareTo(Char.ToLower(s2[i2]));
                        }
                        else
                        {
                            retval = s1[i1].CompareTo(s2[i2]);
                        }

                        if (retval != 0)
                        {
                            // The chars are different.  Done evaluating.
                            return retval;
                        }
                    }
                    else
                    {
                        // One of the two chars is a symbol and the other is not.
                        if (!s1Letter && s2Letter)
                        {
                            // The first position is a symbol it takes precedence over alphanumerics.
                            return -1;
                        }
                        else if (s1Letter && !s2Letter)
                        {
                            return 1;
                        }
                    }
                }
                else if (s1IsDigit && s2IsDigit)
                {
                    // We already know that the strings are not the same so keep evaluating.
                    retval = CompareNum(s1, ref i1, s2, ref i2);
                    if (retval != 0)
                    {
                        return retval;
                    }
                }
                else
                {
                    // One position has a digit the other has an alphanumeric.
                    // The digit always takes precedence.
                    if (s1IsDigit)
                    {
                        return -1;
                    }

                    if (s2IsDigit)
                    {
                        return 1;
                    }
                }

                // Compare remainder of two strings after the first char.
                i1++;
                // When the strings tie up to the end of the shorter one, the shorter string sorts
                // first; for example, "abc" < "abcd".
                i2++;

                // Reached the end of string one.  It is always less
                // than string two or they are tied at zero.
                if (i1 >= s1.Length && i2 >= s2.Length)
                {
                    return 0;
                }

                if (i1 >= s1.Length)
                {
                    return -1;
                }

                // Reached the end of string two.  It is always less
                // than string one.
                if (i2 >= s2.Length)
                {
                    return 1;
                }
            }
            while (true);
        }

        /// <summary>
        /// Compares the digit runs starting at i1 and i2. A run with fewer significant digits
        /// (ignoring leading zeros) is smaller. With equal counts, the significant digits are
        /// compared one by one. If the values are equal, the run with more leading zeros sorts
        /// first; for example, "007" against "7" gives end1Diff 3 &gt; 1, so the result is -1.
        /// </summary>
        private static int CompareNum(string s1, ref int i1, string s2, ref int i2)
        {
            var firstNzP1 = i1;
            var firstNzP2 = i2;
            var end1 = i1;
            var end2 = i2;
            int result;

            ScanNumEnd(s1, i1, ref end1, ref firstNzP1);
            ScanNumEnd(s2, i2, ref end2, ref firstNzP2);

            var i1Temp = i1;
            // i1 and i2 become the index of the last digit in each run. The caller relies on this
            // to continue after the number.
            i1 = end1 - 1;
            var i2Temp = i2;
            i2 = end2 - 1;

            var nZeroStart1 = end1 - firstNzP1;
            var nZeroStart2 = end2 - firstNzP2;
            if (nZeroStart1 < nZeroStart2)
            {
                return -1;
            }

            if (nZeroStart1 > nZeroStart2)
            {
                return 1;
            }

            var j1 = firstNzP1;
            var j2 = firstNzP2;
            // This loop can read j2 without a bounds check because both runs have the same number
            // of significant digits. An all-zero run has zero significant digits, so the loop does
            // not run for it.
            while (j1 <= i1)
            {
                result = s1[j1].CompareTo(s2[j2]);
                if (result != 0)
                {
                    return result;
                }

                j1++;
                j2++;
            }

            var end1Diff = end1 - i1Temp;
            var end2Diff = end2 - i2Temp;
            if (end1Diff == end2Diff)
            {
                return 0;
            }
            else if (end1Diff > end2Diff)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Sets end to one past the last consecutive digit starting at start, and nzStart to the
        /// first non-'0' digit. For "0042x" starting at 0, nzStart is 2 and end is 4. The caller
        /// guarantees that s[start] is a digit.
        /// </summary>
        private static void ScanNumEnd(string s, int start, ref int end, ref int nzStart)
        {
            nzStart = start;
            end = start;
            var countZeros = true;
            while (char.IsDigit(s, end))
            {
                if (countZeros)
                {
                    if (s[end].Equals('0'))
                    {
                        nzStart++;
                    }
                    else
                    {
                        countZeros = false;
                    }
                }

                end++;
                // Stops before char.IsDigit would be called with an index equal to the string
                // length.
                if (end >= s.Length)
                {
                    break;
                }
            }
        }
    }

    ///<summary>
    /// Compares two objects and returns a value indicating whether one is less than, equal to, or greater than the other.
    ///</summary>
    public class NumericComparer : IComparer
    {
        /// <summary>
        /// Returns -1 for any pair in which either argument is not a string, including null, so
        /// such pairs never compare equal.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (x is string && y is string)
            {
                return StringLogicalComparer.Compare((string)x, (string)y);
            }
            else
            {
                //You don't have to return 0 here. 
                return -1;
            }
        }
    }

    ///<summary>
    /// Compares two strings and returns a value indicating whether one is less than, equal to, or greater than the other.
    ///</summary>
    public class NumericStringComparer : IComparer<string>
    {
        /// <summary>
        /// A null on either side returns -1 regardless of argument order.
        /// </summary>
        public int Compare(string x, string y)
        {
            if (x != null && y != null)
            {
                return StringLogicalComparer.Compare(x, y);
            }
            else
            {
                //You don't have to return 0 here. 
                return -1;
            }
        }
    }
}
