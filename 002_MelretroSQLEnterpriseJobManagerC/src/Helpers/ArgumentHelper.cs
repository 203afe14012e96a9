namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using Melretro.SQLEnterpriseJobManager.Common.Extensions;

    /// <summary>
    /// Assert validation helpers.
    /// </summary>
    public static class ArgumentHelper
    {
        #region ctor

        static ArgumentHelper()
        {
        }

        #endregion
        
        #region methods
        /// <summary>
        /// Tests to see if a given value is smaller than its range.
        /// </summary>
        /// <param name="value">Value in question.</param>
        /// <param name="min">Minimum value of the given range.</param>
        /// <param name="max">Maximum value of the given range.</param>
        /// <returns>If the value is smaller than it's range, the value min; otherwise the value specified by range.</returns>
        public static int GetWithinRange(int value, int min, int max)
        {
            // Clamps: value 15 with range 0..10 gives 10, -3 gives 0. If min > max, max wins.
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Tests to see if a given value is smaller than its range.
        /// </summary>
        /// <param name="value">Value in question.</param>
        /// <param name="min">Minimum value of the given range.</param>
        /// <param name="max">Maximum value of the given range.</param>
        /// <returns>If the value is smaller than it's range, the value min; otherwise the value specified by range.</returns>
        public static long GetWithinRange(long value, long min, long max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Tests to see if a given value is smaller than its range.
        /// </summary>
        /// <param name="value">Value in question.</param>
        /// <param name="min">Minimum value of the given range.</param>
        /// <param name="max">Maximum value of the given range.</param>
        /// <returns>If the value is smaller than it's range, the value min; otherwise the value specified by range.</returns>
        public static decimal GetWithinRange(decimal value, decimal min, decimal max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Walks the InnerException chain recursively, separating each message with a blank line.
        /// </summary>
        public static string GetAllExceptionMessages(Exception e)
        {
            if (e == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append(e.Message);
            sb.Append("\r\n\r\n");
            if (e.InnerException != null) sb.Append(GetAllExceptionMessages(e.InnerException));
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Asserts that the given argument is not null
        /// </summary>
        /// <param name="arg">The argument</param>
        /// <param name="argName">Name of the argument</param>
        public static void AssertNotNull<T>(T arg, string argName) where T : class
        {
            if (arg == null)
                throw new ArgumentNullException(argName);
        }

        /// <summary>
        /// Asserts that the given string is not null or empty
        /// </summary>
        /// <param name="arg">The string</param>
        /// <param name="argName">Name of the argument</param>
        public static void AssertNotNullOrEmpty(string arg, string argName)
        {
            if (string.IsNullOrEmpty(arg))
                throw new ArgumentException("Cannot be null or empty.", argName);
        }

        /// <summary>
        /// Asserts that the given number is in the range required
        /// </summary>
        /// <param name="value">The number</param>
        /// <param name="min">Minimum value expected</param>
        /// <param name="max">Maximum value expected</param>
        /// <param name="name">Name of the argument</param>
        public static void AssertNotOutOfRange(int value, int min, int max, string name)
        {
            if (value < min)
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));

            if (value > max)
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
        }

        /// <summary>
        /// Asserts that the given value is in the range required
        /// </summary>
        public static void AssertNotOutOfRange<T>(T value, T min, T max, string name) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));

            if (value.CompareTo(max) > 0)
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
        }

        /// <summary>
        /// Asserts that the given number is in the range required
        /// </summary>
        /// <param name="collection">The ICollection</param>
        /// <param name="index">The index</param>
        /// <param name="name">Name of the argument</param>
        public static void AssertNotOutOfRange(ICollection collection, int index, string name)
        {
            // A null collection raises ArgumentNullException named "collection", not the index
            // argument's name.
            AssertNotNull(collection, "collection");

            if (index < 0)
                throw new ArgumentOutOfRangeException(name, index, string.Format("{0} ({1}) cannot be less than 0.", name, index));

            // Valid indexes are 0..Count-1; an empty collection rejects every index.
            if (index >= collection.Count)
                throw new ArgumentOutOfRangeException(name, index,
                    string.Format("{0} ({1}) cannot be greater than {2}.", name, index, collection.Count - 1));
        }


        /// <summary>
        /// Ensures an enumeration value is actually a member of the enumeration.
        /// </summary>
        /// <typeparam name="T">enumeration type.</typeparam>
        /// <param name="enumValue">value to check if is a member.</param>
        public static void AssertEnumMember<T>(T enumValue) where T : struct
        {
            // Enum.IsDefined is false for combined flags values that are not themselves named
            // members.
            if (!Enum.IsDefined(enumValue.GetType(), enumValue))
            {
                throw new ArgumentException(string.Format("Enum value {0} is not defined for enumeration {1}.", enumValue, enumValue.GetType().FullName));
            }
        }

        #region strings

        /// <summary>
        /// Compare two objects or strings and see if they are equal.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static bool AreEqual<T>(T x, T y) where T : class
        {
            // Two nulls are equal; a null and a non-null are not.
            if (x == null) return (y == null);
            IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
            return comparer.Equals(x, y);
        }

        /// <summary>
        /// Compare two strings and see if they match, ignoring case.
        /// </summary>
        /// <param name="match">The string to match</param>
        /// <param name="tests">An list of strings to test against.</param>
        /// <returns>True if they match, else false.</returns>
        public static bool AnyMatch(string match, params string[] tests)
        {
            return AnyMatch(match, false, tests);
        }

        /// <summary>
        /// Compare two strings and see if they match, optionally ignoring case.
        /// </summary>
        /// <param name="match">The string to match</param>
        /// <param name="caseSensitive">Uses case in compare.</param>
        /// <param name="tests">An list of strings to test against.</param>
        public static bool AnyMatch(string match, bool caseSensitive, params string[] tests)
        {
            // A null match never matches; a null tests array throws on Length.
            if (match != null && tests.Length > 0)
            {
                foreach (string t in tests)
                {
                    if (String.Compare(t, match, !caseSensitive) == 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compare two lists of strings to see if any match, ignoring case.
        /// </summary>
        /// <param name="matches">An list of strings to match on</param>
        /// <param name="tests">An list of strings to test against.</param>
        /// <returns>True if one or more of the strings match, else false.</returns>
        public static bool AnyMatch(IEnumerable<string> matches, params string[] tests)
        {
            if (matches != null && tests.Length > 0)
            {
                foreach (string match in matches)
                {
                    foreach (string t in tests)
                    {
                        if (String.Compare(t, match, true) == 0)
                            return true;
                    }
                }
            }
            return false;
        }

        #region IEnumerable

        /// <summary>
        /// Create a string representation of a list of elements in an enumerator
        /// To be used in logging method calls with arrays and parameters.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="seperator"></param>
        /// <returns></returns>
        public static string GetStringList<T>(IEnumerable<T> items, string seperator)
        {
            // items must not be null, and a null element throws on ToString.
            AssertNotNullOrEmpty(seperator, "seperator");

            StringBuilder sb = new StringBuilder();
            int count = 0;
            foreach (T element in items)
            {
                if (count > 0)
                {
                    sb.Append(seperator);
                }
                sb.Append(element.ToString());
                count++;
            }
            return sb.ToString();
        }

        #endregion

        #endregion

        /// <summary>
        /// Don't be afraid of Enums.
        /// </summary>
        public static bool TryParseEnum<T>(string enumName, out T value)
        {
            // Hyphens become underscores so "run-once" can match a member named run_once; a null
            // name throws here.
            enumName = enumName.Replace('-', '_');
            if (Enum.IsDefined(typeof(T), enumName))
            {
                value = (T)Enum.Parse(typeof(T), enumName, true);
                return true;
            }

            // Second pass catches names that differ from a member only by case, since
            // Enum.IsDefined is case-sensitive.
            foreach (string str in Enum.GetNames(typeof(T)))
            {
                if (str.Equals(enumName, StringComparison.OrdinalIgnoreCase))
                {
                    value = (T)Enum.Parse(typeof(T), str);
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Used to make a copy of a serializable object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="original"></param>
        /// <returns></returns>
        public static T CloneSerializableObject<T>(T original)
        {
            // Deep copy through binary serialization; T and everything it references must be
            // marked serializable.
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, original);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Combines field hashes in order, so the same values in a different order usually hash
        /// differently; null fields add 0. Overflow wraps silently in unchecked context.
        /// </summary>
        public static int GetHashCode(params object[] fields)
        {
            int hc = 23;
            for (int i = 0; i < fields.Length; i++)
            {
                hc <<= 5;
                hc *= 37;
                hc ^= fields[i] != null ? fields[i].GetHashCode() : 0;
            }
            return hc;
        }
    }
}
