/*
 * Serializes an object to a JSON string with DataContractJsonSerializer and decodes the bytes as
 * UTF-8.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJSON<T>(this T o) where T : class
        {
            // The serializer is built from the runtime type, not T, so a derived instance is
            // written with its own data contract; a null o throws at GetType.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(o.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
