namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Reads JSON written by JsonExtensions.ToJSON (DataContractJsonSerializer, UTF-8).
    /// </summary>
    public static class JsonHelper
    {
        public static T FromJSON<T>(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
