/*
 * Capitalizes the first character of a string through one shared instance, created lazily on first
 * access to Instance and reachable only that way because the constructor is private.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    public class StringHelper 
    {
        private static readonly Lazy<StringHelper> instance = new Lazy<StringHelper>(() => { return new StringHelper();});
        public static StringHelper Instance
        {
            get
            {
                return instance.Value;
            }
        }

        private StringHelper()
        {
        }

        public string FirstCharToUpper(string input)
        {
            // Both null and empty input throw ArgumentException.
            if (string.IsNullOrEmpty(input))
                throw new ArgumentException("The input can not be null.");
            // For "job" the uppercased "J" is joined with the remaining characters, giving "Job".
            return input.First().ToString(CultureInfo.InvariantCulture).ToUpper() + String.Join("", input.Skip(1));
        }
    }
}
