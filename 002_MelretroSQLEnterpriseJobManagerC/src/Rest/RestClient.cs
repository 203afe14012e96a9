namespace Melretro.SQLEnterpriseJobManager.Common.Rest
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Sends one JSON request to a REST end point and returns the response body.
    /// </summary>
    public class RestClient
    {
        private string _authorization;

        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string PostData { get; set; }

        public RestClient()
        {
            EndPoint = string.Empty;
            Method = HttpVerb.GET;
            PostData = string.Empty;
        }

        public RestClient(string endPoint)
            : this()
        {
            EndPoint = endPoint;
        }

        /// <summary>
        /// Sends the credentials with HTTP Basic authentication on the requests that follow.
        /// </summary>
        public void SetAuthenticationHeader(string username, string password)
        {
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));
        }

        /// <summary>
        /// Sends the request (with PostData as the body when it is not empty and the method is not
        /// GET) and returns the response body. An error status throws WebException; an unexpected
        /// success status throws ApplicationException.
        /// </summary>
        public string MakeRequest()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(EndPoint);
            request.Method = Method.ToString();
            request.ContentLength = 0;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            if (_authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = _authorization;

            if (!string.IsNullOrEmpty(PostData) && Method != HttpVerb.GET)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(PostData);
                request.ContentLength = bytes.Length;
                using (Stream writeStream = request.GetRequestStream())
                {
                    writeStream.Write(bytes, 0, bytes.Length);
                }
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created &&
                    response.StatusCode != HttpStatusCode.Accepted && response.StatusCode != HttpStatusCode.NoContent)
                {
                    throw new ApplicationException(string.Format("Request failed. Received HTTP {0}", response.StatusCode));
                }

                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                        return string.Empty;
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
