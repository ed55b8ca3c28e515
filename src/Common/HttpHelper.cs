using System.IO;
using System.Net;
using System.Text;

namespace Common
{
    /// <summary>What one GET request asks for: the address, the user agent and the timeout in milliseconds.</summary>
    public class HttpItem
    {
        public string URL { get; set; }
        public string UserAgent { get; set; }
        public int Timeout { get; set; }
    }

    /// <summary>The answer to an HttpItem: the response body as text.</summary>
    public class HttpResult
    {
        public string Html { get; set; }
    }

    public class HttpHelper
    {
        /// <summary>GETs item.URL with the item's user agent and timeout and returns the body, read as UTF-8.</summary>
        public HttpResult GetHtml(HttpItem item)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL);
            request.Method = "GET";
            request.UserAgent = item.UserAgent;
            request.Timeout = item.Timeout;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new HttpResult() { Html = reader.ReadToEnd() };
            }
        }
    }
}
