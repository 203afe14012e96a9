/*
 * String helpers for blank checks, stream conversion, and case-insensitive lookups and
 * comparisons, plus a comparer that treats null and empty as the same string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using Exceptions;

    public static class StringExtensions
    {
        /// <summary>
        /// True for null, empty or whitespace-only input; for example "  " trims to length 0.
        /// </summary>
        public static bool IsBlank(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            else
            {
                return 0 == s.Trim().Length;
            }
        }

        /// <summary>
        /// Encodes s as UTF-8 and rewinds the stream to position 0 so the caller reads from the
        /// start; the caller owns and disposes the returned stream.
        /// </summary>
        public static MemoryStream ToStream(this string s)
        {
            MemoryStream stream = new MemoryStream();

            byte[] encoded = System.Text.Encoding.UTF8.GetBytes(s);
            stream.Write(encoded, 0, encoded.Length);

            // Reset position to start 
            if (stream.Position > 0)
            {
                stream.Position = 0;
            }

            return stream;
        }

        /// <summary>
        /// Case-insensitive linear search that returns the first matching position, or -1 when
        /// nothing matches.
        /// </summary>
        public static int IndexOf(this string[] strings, string s)
        {
            for (int i = 0; i < strings.Length; i++)
            {
                if (string.Compare(strings[i], s, true) == 0) return i;
            }
            return -1;
        }

        public static bool IsValidIndex(this string[] strings, int index)
        {
            // Null or empty arrays have no valid index.
            if (strings.IsNullOrEmpty()) return false;
            return index >= 0 && index < strings.Length;
        }

        public static bool IsEqualTo(this string s1, string s2)
        {
            // Null and empty count as equal to each other; other comparisons ignore case.
            if (string.IsNullOrEmpty(s1))
            {
                return string.IsNullOrEmpty(s2);
            }

            return 0 == string.Compare(s1, s2, true);
        }

        public class StringComparerNullIsEmpty : IEqualityComparer<System.String>
        {
            public bool Equals(string x, string y)
            {
                return x.IsEqualTo(y);
            }

            /// <summary>
            /// Null and empty hash to 0 and other strings get a case-insensitive hash, so strings
            /// that IsEqualTo treats as equal get the same hash.
            /// </summary>
            public int GetHashCode(string obj)
            {
                if (string.IsNullOrEmpty(obj)) return 0;
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj);
            }
        }
    }
}
