/*
 * Date helpers for reader results and job history values. One relabels the kind of a DateTime
 * inside generic code; the other builds a DateTime from integer date and time fields plus a minute
 * offset.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Generic so the readers can pass any T. Only a DateTime is changed, and only its Kind,
        /// not its clock value; every other value is returned untouched.
        /// </summary>
        public static T SpecifyKind<T>(T dt, DateTimeKind dtk)
        {
            T value = dt;
            try
            {
                if (value is DateTime)
                {
                    // Going through object lets a T that is a DateTime at runtime be cast in and
                    // back out.
                    value = (T) Convert.ChangeType(DateTime.SpecifyKind((DateTime) (object) dt, dtk), typeof (DateTime));
                }
            }
                /*
                 * Catch invalid conversion (string to Utc)
                 * */
            catch (Exception)
            {
            }
            return value;
        }

        /// <summary>
        /// Conversion from SQLJobStep.Date, SQLJobStep.Time to UTC C# DateTime.
        /// </summary>
        /// <param name="dateValue">Passed from SQLJobStep.Date</param>
        /// <param name="timeValue">Passed from SQLJobStep.Time</param>
        /// <param name="timeDifference">Passed from SQLJobStep.Time_Difference</param>
        /// <returns></returns>
        public static DateTime? GetUtcdDateTime(int dateValue, int timeValue, int timeDifference)
        {
            // A zero date together with a zero time means no value and gives null.
            if (dateValue == 0 && timeValue == 0)
            {
                return null;
            }
            // dateValue is read as a digit string in yyyymmdd form: four digits of year, then two
            // of month, then two of day.
            int year = 0;
            int month = 0;
            int day = 0;
            int hh = 0;
            int mm = 0;
            int ss = 0;

            // It ain't pretty, but it works.
            
            // date
            int.TryParse(dateValue.ToString(System.Globalization.CultureInfo.InvariantCulture).Substring(0, 4), out year);
            int.TryParse(dateValue.ToString(System.Globalization.CultureInfo.InvariantCulture).Substring(4, 2), out month);
            int.TryParse(dateValue.ToString(System.Globalization.CultureInfo.InvariantCulture).Substring(6, 2), out day);

            // time
            if (timeValue > 0)
            {
                string time = timeValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Padding restores leading zeros lost in the int; for example 93005 becomes
                // "093005" and is read as 09:30:05. A time of 0 leaves midnight.
                time = time.PadLeft(6, '0');
                int.TryParse(time.Substring(0, 2), out hh);
                int.TryParse(time.Substring(2, 2), out mm);
                int.TryParse(time.Substring(4, 2), out ss);
            }
            DateTime dateTime = new DateTime(year, month, day, hh, mm, ss);
            // timeDifference is in minutes and may be negative; for example -60 moves the result
            // back one hour.
            dateTime = dateTime.AddMinutes(timeDifference);
            return dateTime;
        }
    }
}
