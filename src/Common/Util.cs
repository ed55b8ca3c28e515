using System.Text;
using System.Web;

namespace Common
{
    public static class Util
    {
        /// <summary>Percent-encodes text in the named encoding, such as "gbk" or "utf-8".</summary>
        public static string UrlEncode(string text, string encodingName)
        {
            return HttpUtility.UrlEncode(text, Encoding.GetEncoding(encodingName));
        }
    }
}
