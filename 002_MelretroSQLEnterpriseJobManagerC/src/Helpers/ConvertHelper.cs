/*
 * Turns optional text into non-negative integers through one lazily created shared instance. Null
 * or empty text yields null or a caller-supplied default. Any other text goes through int.Parse,
 * and a result below zero raises ArgumentException.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// Helper class for conversion related methods.
    /// </summary>
    public class ConvertHelper
    {
        /// <summary>
        /// Construction waits until Instance is first read.
        /// </summary>
        private static readonly Lazy<ConvertHelper> instance = new Lazy<ConvertHelper>(() =>
        {
            return new ConvertHelper();
        });

        public static ConvertHelper Instance
        {
            get
            {
                return instance.Value;
            }
        }
        private ConvertHelper()
        {
        }

        /// <summary>
        /// Returns null, not zero, for null or empty text. "0" is accepted because only negatives
        /// throw, and non-numeric text fails inside int.Parse.
        /// </summary>
        public int? ConvertStringToOptionalPositiveInteger(string stringValue)
        {
            int? value = null;
            if (!string.IsNullOrEmpty(stringValue))
            {
                value = int.Parse(stringValue);
                if (value < 0)
                {
                    throw new ArgumentException("The value must be a positive integer.");
                }
            }
            return value;
        }


        /// <summary>
        /// Empty or null text gives 0.
        /// </summary>
        public int ConvertStringToPositiveInteger(string stringValue)
        {
            return ConvertStringToPositiveInteger(stringValue, 0);
        }

        /// <summary>
        /// The default skips the sign check, so ("", -1) returns -1 while ("-1", 0) throws.
        /// </summary>
        public int ConvertStringToPositiveInteger(string stringValue, int defaultValue)
        {
            int value = defaultValue;
            if (!string.IsNullOrEmpty(stringValue))
            {
                value = int.Parse(stringValue);
                if (value < 0)
                {
                    throw new ArgumentException("The value must be a positive integer.");
                }
            }
            return value;
        }
    }
}
