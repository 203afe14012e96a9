/*
 * Null-tolerant sequence helpers: an emptiness test, and a joiner that builds a delimited string
 * from the non-null items.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public static class EnumerationExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null) return true;
            // A collection answers from Count without enumerating; any other sequence falls back
            // to Any(), which starts an enumeration.
            ICollection<T> collection = enumerable as ICollection<T>;

            if (collection != null)
                return collection.Count < 1;
            return !enumerable.Any();
        }

        public static string ToDelimitedString<T>(this IEnumerable<T> enumerable, string delimiter)
        {
            if (IsNullOrEmpty<T>(enumerable)) return string.Empty;

            StringBuilder sb = new StringBuilder();
            foreach (T item in enumerable)
            {
                // Null items are skipped and add no delimiter, and each delimiter is followed by a
                // space; for example {"a", null, "b"} with "," gives "a, b".
                if (item != null)
                {
                    if (sb.Length > 0)
                        sb.Append(delimiter + " ");
                    sb.Append(item.ToString());
                }
            }
            return sb.ToString();
        }
    }
}
