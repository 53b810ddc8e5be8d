/*
 * Sends one HTTP request per MakeRequest call through HttpWebRequest. The endpoint, verb, content
 * type, body and user agent are settable properties that every constructor fills with defaults. A
 * body is written only for POST with non-empty PostData. Success returns the response text, and
 * any failure returns null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ValleMex.Utils
{
    public class RestClient
    {
        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }
        public string UserAgent { get; set; }

        /// <summary>
        /// All constructors share the same defaults: GET, text/xml, an empty body and a fixed user
        /// agent. They differ only in which of endpoint, method and body they take.
        /// </summary>
        public RestClient()
        {
            EndPoint = "";
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "NorleZoDW/4.1";
        }
        public RestClient(string endpoint)
        {
            EndPoint = endpoint;
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "NorleZoDW/4.1";
        }
        public RestClient(string endpoint, HttpVerb method)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "NorleZoDW/4.1";
        }

        public RestClient(string endpoint, HttpVerb method, string postData)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = postData;
            UserAgent = "NorleZoDW/4.1";
        }

        public string MakeRequest()
        {
            // The no-argument form requests EndPoint exactly as set.
            return MakeRequest("");
        }

        public string MakeRequest(string parameters)
        {

            string responseValue = string.Empty;
            try
            {
                // parameters is appended to EndPoint as-is, with no separator or escaping, so
                // callers must supply any "?" and encoding. A malformed URI throws and ends in the
                // null return.
                var request = (HttpWebRequest)WebRequest.Create(EndPoint + parameters);

                // The enum member name becomes the verb, e.g. HttpVerb.POST sends "POST".
                request.Method = Method.ToString();
                // Requests without a body declare length zero; it is overwritten below when a body
                // is sent.
                request.ContentLength = 0;
                request.ContentType = ContentType;
                request.UserAgent = UserAgent;

                if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
                {
                    // ISO-8859-1 uses one byte per character, so ContentLength equals
                    // PostData.Length. Characters outside Latin-1 are replaced with '?'.
                    var bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(PostData);
                    request.ContentLength = bytes.Length;

                    using (var writeStream = request.GetRequestStream())
                    {
                        writeStream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse already throws WebException for error statuses. This check also
                    // turns other 2xx codes such as 204 into an exception, and the catch below
                    // then yields null.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var message = String.Format("Request failed. Received HTTP {0}", response.StatusCode);
                        throw new ApplicationException(message);
                    }

                    // grab the response
                    using (var responseStream = response.GetResponseStream())
                    {
                        // With no response stream, the empty string from initialisation is
                        // returned.
                        if (responseStream != null)
                        {
                            using (var reader = new StreamReader(responseStream))
                            {
                                responseValue = reader.ReadToEnd();
                            }
                        }
                    }
                    return responseValue;
                }
            }
            catch (Exception)
            {
                //do not throw exception.
            }
            // Reached only through the catch, so null means the request failed, while an empty
            // string means success with no body.
            return null;
        }
    }
}
