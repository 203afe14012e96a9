using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>The status code and body of one HTTP request.</summary>
    internal class HttpReply
    {
        public int StatusCode { get; private set; }
        public string Body { get; private set; }

        /// <summary>Sends the request; null when nothing answers (connection refused).</summary>
        public static HttpReply Send(string method, string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = 30000;
            if (method != "GET")
                request.ContentLength = 0;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return From(response);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                    return From(response);
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static HttpReply From(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new HttpReply { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
        }

        /// <summary>The body read as JSON into T.</summary>
        public T Read<T>()
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(Body)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
