/*
 * Reads typed column values from a SqlDataReader by name. Null, DBNull, unknown columns and failed
 * conversions become default(T), and DateTime results are marked as UTC.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using System;
    using System.Data.SqlClient;
    using Melretro.SQLEnterpriseJobManager.Common.Helpers;

    public static class SqlDataReaderExtensions
    {
        public static T ReadColumn<T>(this SqlDataReader reader, string colName) where T : IConvertible
        {
            T value = default(T);
            try
            {
                if (!IsDBNull(reader, colName))
                {
                    var val = reader[colName];
                    // Enums are unboxed with a direct cast because Convert.ChangeType cannot
                    // produce an enum type; the stored value must match the enum's underlying type
                    // for the cast to succeed.
                    if (typeof(T).IsEnum)
                    {
                        value = (T)val;
                    }
                    else
                    {
                        value = (T)Convert.ChangeType(val, typeof(T));
                    }
                }
            }
            catch
            {
                // If this fallback cast also fails, the exception is swallowed and value is still
                // default(T), because it was never assigned.
                try
                {
                    // This occurs on a Guid column which can't be cast.
                    value = (T)reader[colName];
                }
                catch (Exception)
                {
                }
            }
            return DateTimeHelper.SpecifyKind(value, DateTimeKind.Utc);
        }

        
        /// <summary>
        /// The indexer throws for a name the reader does not have, and the catch turns that into
        /// true; GetOrdinal is reached only for an existing value that is not DBNull.
        /// </summary>
        public static bool IsDBNull(this SqlDataReader reader, string colName)
        {
            try
            {
                if (reader == null) return true;
                if (reader[colName] == null) return true;
                if (reader[colName] is DBNull) return true;
                return reader.IsDBNull(reader.GetOrdinal(colName));
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
