namespace Melretro.SQLEnterpriseJobManager.Common
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Text;
    using TracerX;

    /// <summary>
    /// Writes an object's public instance properties to a logger, descending into property values
    /// down to the given depth.
    /// </summary>
    public static class ObjectLogger
    {
        public static void Dump(Logger logger, object obj, int depth)
        {
            StringBuilder builder = new StringBuilder();
            Append(builder, obj, depth, 0);
            logger.Info(builder.ToString());
        }

        private static void Append(StringBuilder builder, object obj, int depth, int indent)
        {
            if (obj == null)
            {
                builder.Append("null");
                return;
            }

            Type type = obj.GetType();
            if (depth < 0 || type.IsPrimitive || type.IsEnum || obj is string || obj is DateTime || obj is Version || obj is IEnumerable)
            {
                builder.Append(obj);
                return;
            }

            builder.Append(type.Name);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;

                object value;
                try
                {
                    value = property.GetValue(obj, null);
                }
                catch (Exception ex)
                {
                    value = ex.GetType().Name;
                }

                builder.AppendLine();
                builder.Append(' ', (indent + 1) * 2);
                builder.Append(property.Name).Append(" = ");
                Append(builder, value, depth - 1, indent + 1);
            }
        }
    }
}
