/*
 * Extension that ignores its receiver and returns the Unix epoch, Kind Unspecified.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Extensions
{
    using System;
    
    public static class DateExtensions
    {
        public static DateTime MinValueInJava(this DateTime value)
        {
            return new DateTime(1970, 1, 1);
        }
    }
}
