/*
 * Guards DateTime values before they are sent as stored procedure parameters or treated as set.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    internal static class DateTimeExtensions
    {
        static DateTime StoredProcedureMin = new DateTime(1753, 1, 1);
        static DateTime StoredProcedureMax = new DateTime(9999, 12, 31);

        public static object ToStoredProcedure(this DateTime value)
        {
            // Both bounds are exclusive. The lower bound itself, any time on or after midnight of
            // the upper bound, and default(DateTime) all become DBNull.Value.
            return (value > StoredProcedureMin && value < StoredProcedureMax) ? (object)value : DBNull.Value;
        }

        public static bool IsValid(this DateTime value)
        {
            return value > DateTime.MinValue && value < DateTime.MaxValue;
        }
    }
}
