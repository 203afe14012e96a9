/*
 * Sends one HTTP request with HttpWebRequest and keeps the status code and body text, whether the
 * server answered with success or with an error status. The normal path and the
 * WebException-with-response path both return through From, so callers can assert on 4xx and 5xx
 * replies instead of catching exceptions. Only a failure with no response at all gives null. Read
 * then deserializes the stored body into whatever data-contract type the caller names.
 */
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>The status code and body of one HTTP request.</summary>
    internal class HttpReply
    {
        /// <summary>
        /// Both setters are private and set only by From, so a reply never changes after it is
        /// built.
        /// </summary>
        public int StatusCode { get; private set; }
        public string Body { get; private set; }

        /// <summary>
        /// Sends the request, with the Authorization header and JSON body when given; null when
        /// nothing answers (connection refused).
        /// </summary>
        public static HttpReply Send(string method, string url, string authorization = null, string json = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            // 30000 milliseconds is a 30-second limit.
            request.Timeout = 30000;
            // A non-GET request with no body declares a length of zero instead of leaving the
            // length unset.
            if (json == null && method != "GET")
                request.ContentLength = 0;
            try
            {
                // ContentLength has to be set before GetRequestStream is opened. For example, the
                // body {} becomes 2 UTF-8 bytes, so the length is 2.
                if (json != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    return From(response);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HttpWebRequest throws WebException for 4xx and 5xx statuses; the filter takes
                // only those that carry a response, so an error reply is read like a normal one.
                using (var response = (HttpWebResponse)ex.Response)
                    return From(response);
            }
            catch (WebException)
            {
                // There is no response at all, for example when the connection is refused or the
                // 30-second timeout runs out.
                return null;
            }
        }

        private static HttpReply From(HttpWebResponse response)
        {
            // Disposing the reader also closes the response stream, and the caller's using block
            // disposes the response.
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new HttpReply { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
        }

        /// <summary>The body read as JSON into T.</summary>
        public T Read<T>()
        {
            // The body is encoded back to UTF-8 bytes for the serializer; a body that isn't valid
            // JSON for T makes ReadObject throw.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(Body)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
