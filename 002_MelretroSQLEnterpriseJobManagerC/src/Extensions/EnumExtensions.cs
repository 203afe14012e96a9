namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Defines extension helpers for enumerations
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Gets the enum descrition.
        /// </summary>
        /// <param name="value">target enum</param>
        /// <returns>enum description</returns>
        public static string GetDescription(this Enum value)
        {
            // Falls back to the plain member name when no Description is present or reflection
            // fails, such as for a combined flags value with no matching field.
            try
            {
                // Get information about the target enum type.
                Type type = value.GetType();
                System.Reflection.FieldInfo fi = type.GetField(value.ToString());

                DescriptionAttribute attr = Attribute.GetCustomAttribute(
                    fi,
                    typeof(DescriptionAttribute)) as DescriptionAttribute;

                return attr == null ? value.ToString() : attr.Description;
            }
            catch
            {
                return value.ToString();
            }
        }
    }
}
