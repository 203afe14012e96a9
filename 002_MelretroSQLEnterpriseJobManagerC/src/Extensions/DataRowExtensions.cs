/*
 * Reads typed values out of a DataRow by column index or by name. Nulls, DBNull, missing columns
 * and failed conversions all become default(T), and any DateTime result is marked as UTC through
 * DateTimeHelper.SpecifyKind. Each ReadColumn overload calls the matching IsDBNull overload to
 * decide whether a conversion is attempted.
 */
using System;
using System.Data;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;

namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    public static class DataRowExtensions
    {
        /// <summary>
        /// Convert.ChangeType is tried first. If it throws, a direct unboxing cast is tried, and if
        /// that also fails the result is default(T), so no conversion error leaves this method.
        /// </summary>
        public static T ReadColumn<T>(this DataRow reader, int col) where T : IConvertible
        {
            T value = default(T);
            try
            {
                if (!IsDBNull(reader, col))
                {
                    value = (T)Convert.ChangeType(reader[col], typeof(T));
                }
            }
            catch
            {
                try
                {
                    // This occurs on a Guid column which can't be cast.
                    value = (T)reader[col];
                }
                catch (Exception)
                {
                    value = default(T);
                }
            }
            // The kind changes only when the value is a DateTime; values of other types come back
            // as they are. A DateTime keeps its clock value and is only labelled Utc, not shifted.
            return DateTimeHelper.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Same steps as the index overload, but the column is looked up by name.
        /// </summary>
        public static T ReadColumn<T>(this DataRow reader, string colName) where T : IConvertible
        {
            T value = default(T);
            try
            {
                if (!IsDBNull(reader, colName))
                {
                    value = (T)Convert.ChangeType(reader[colName], typeof(T));
                }
            }
            catch
            {
                try
                {
                    // This occurs on a Guid column which can't be cast.
                    value = (T)reader[colName];
                }
                catch (Exception)
                {
                    value = default(T);
                }
            }
            return DateTimeHelper.SpecifyKind(value, DateTimeKind.Utc);
        }

        
        /// <summary>
        /// Returns true for a null row and for any exception, so an unknown column name reads as
        /// null instead of throwing.
        /// </summary>
        public static bool IsDBNull(this DataRow reader, string colName)
        {
            try
            {
                if (reader == null) return true;
                if (reader[colName] == null) return true;
                if (reader[colName] is DBNull) return true;
                return reader.IsNull(colName);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Index version of the name check; an index outside the row's columns throws inside the
        /// try and so returns true.
        /// </summary>
        public static bool IsDBNull(this DataRow reader, int col)
        {
            try
            {
                if (reader == null) return true;
                if (reader[col] == null) return true;
                if (reader[col] is DBNull) return true;
                return reader.IsNull(col);
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
