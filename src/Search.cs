/*
 * Fetches keyword search result pages from the marketplace and its mall and turns each listed
 * product into a dictionary of fields such as link, title and shop nick. Search owns a
 * BackgroundWorker whose DoWork handler hands its event args to SearchRank, so any work there runs
 * off the UI thread. The cancel handler only asks that worker to stop. GetTaobao and GetTmall are
 * static and share no state with the instance: each builds a page URL from a zero-based page
 * index, downloads it, and returns null when the site redirects to a login page. The instance
 * parsers find an item by matching txt_SearchNick against each item's raw JSON and count its
 * 1-based rank within the page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace TalnoBex.TaoBaoSearch
{
    public class Search
    {
        /// <summary>
        /// Created and wired in the constructor. Progress and cancellation are both enabled, so
        /// ReportProgress and CancelAsync are allowed on it.
        /// </summary>
        System.ComponentModel.BackgroundWorker backgroundWorker1;
        string txt_KeyWord = "";
        /// <summary>
        /// Shop nick that the parsers look for in each item's JSON text. With the empty default,
        /// String.Contains returns true, so every item counts as a match.
        /// </summary>
        string txt_SearchNick = "";
        string txt_Page = "1-10";
        string txt_filter = "";
        string txt_AllCookies = "";
        string txt_TbCookies = "";
        string mode = "normal";
        string searchMode = "tmall";
        int taobaoCount = 0;
        int tianmaoCount = 0;
        int hasFound = 0;
        /// <summary>
        /// Holds ints for found pages, starting empty and created once per Search instance.
        /// </summary>
        List<int> foundInPage = new List<int>();

        #region 初始化
        public Search()
        {
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // DoWork runs on a thread-pool thread, so SearchRank must not touch UI controls
            // directly. Results and progress have to go back through e.Result or ReportProgress.
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
        }
        private void button1_Click(object sender, EventArgs e)
        {

        }
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            SearchRank(e);
        }

        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
            try
            {
                // CancelAsync only sets CancellationPending. The work keeps running until code
                // inside SearchRank checks that flag and sets e.Cancel.
                this.backgroundWorker1.CancelAsync();
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region 搜索类型
        public void SearchRank(System.ComponentModel.DoWorkEventArgs e)
        {
        }
        #endregion

        #region abandon function
        /// <summary>
        /// Expects a url that already has a query string, because the page is appended as
        /// "&amp;page=N". The response must be a JSON object whose "itemsArray" holds the page's
        /// items.
        /// </summary>
        private void GetTaobaoMobile(string url, int pageIndex)
        {
            try
            {
                Common.HttpHelper http = new Common.HttpHelper();
                Common.HttpItem item = new Common.HttpItem()
                {
                    URL = url + "&page=" + pageIndex,
                    UserAgent = "anclient",
                    Timeout = 10000
                };
                Common.HttpResult result = http.GetHtml(item); //这里的result.Html即为目标网页的HTML代码 
                if (result != null && !string.IsNullOrEmpty(result.Html))
                {
                    var s1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(result.Html);
                    int rank = 1;
                    // rank is the 1-based position in this page. It is incremented outside the
                    // inner try, so an item that fails to parse still uses up its position and
                    // later ranks stay correct.
                    foreach (var item3 in JsonConvert.DeserializeObject<List<Object>>(s1["itemsArray"].ToString()))
                    {
                        try
                        {
                            if (item3.ToString().Contains(txt_SearchNick))
                            {
                                var i = JsonConvert.DeserializeObject<Dictionary<string, object>>(item3.ToString());
                            }
                        }
                        catch (Exception ex) { }
                        rank++;
                    }
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Same flow as GetTaobaoMobile, but the item array is read from "listItem" and the request
        /// carries a mobile browser user agent.
        /// </summary>
        private void GetTaobaoIID(string url, int pageIndex)
        {
            try
            {
                Common.HttpHelper http = new Common.HttpHelper();
                Common.HttpItem item = new Common.HttpItem()
                {
                    URL = url + "&page=" + pageIndex,
                    UserAgent = "Mozilla/5.0 (Linux; Android 4.4.2; GT-I9505 Build/JDQ39) AppleWebKit/537.36 (KHTML, like Gecko) Version/1.5 Chrome/28.0.1500.94 Mobile Safari/537.36",
                    Timeout = 10000
                };
                Common.HttpResult result = http.GetHtml(item); //这里的result.Html即为目标网页的HTML代码 
                if (result != null && !string.IsNullOrEmpty(result.Html))
                {
                    Dictionary<string, object> s1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(result.Html);
                    int rank = 1;
                    foreach (var item3 in JsonConvert.DeserializeObject<List<Object>>(s1["listItem"].ToString()))
                    {
                        try
                        {
                            if (item3.ToString().Contains(txt_SearchNick))
                            {
                                var i = JsonConvert.DeserializeObject<Dictionary<string, object>>(item3.ToString());
                            }
                        }
                        catch (Exception ex) { }
                        rank++;
                    }
                }
            }
            catch (Exception ex) { }
        }

        private void SearchClick()
        {
        }

        private void ParseTaobaoItems(string json, int pageIndex)
        {
            try
            {
                Dictionary<string, object> s1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                int rank = 1;
                // Only page 1 carries mall items, and they are counted before the ordinary list.
                // With 4 mall items, the first "itemList" entry gets rank 5.
                if (pageIndex == 1)
                {
                    foreach (var item3 in JsonConvert.DeserializeObject<List<Object>>(s1["mallItemList"].ToString()))
                    {
                        if (item3.ToString().Contains(txt_SearchNick))
                        {
                            var i = JsonConvert.DeserializeObject<Dictionary<string, object>>(item3.ToString());
                        }
                        rank++;
                    }
                }
                // There is no per-item try here. One bad item, or a missing "itemList" key, ends
                // parsing for the whole page through the outer catch.
                foreach (var item3 in JsonConvert.DeserializeObject<List<Object>>(s1["itemList"].ToString()))
                {
                    if (item3.ToString().Contains(txt_SearchNick))
                    {
                        var i = JsonConvert.DeserializeObject<Dictionary<string, object>>(item3.ToString());
                    }
                    rank++;
                }
            }
            catch (Exception ex) { }
        }

        //老版，可获取真实排序
        public static List<Dictionary<string, object>> GetTaobao(string txtKeyWord, int pageIndex, string filter)
        {
            // The marketplace shows 44 items per page and "s" is the item offset. pageIndex is
            // therefore zero-based: 0 gives s=0, 2 gives s=88.
            int pageSize = 44;
            int offset = pageIndex * pageSize;
            // The keyword is encoded as GBK, and today's date goes into initiative_id. filter is
            // appended as-is, so it must start with "&" or be empty.
            string UrlFormateTaobao = @"http://s.taobao.com/search?q=" + Common.Util.UrlEncode(txtKeyWord, "gbk") + "&commend=all&ssid=s5-e&search_type=item&sourceId=tb.index&initiative_id=tbindexz_" + DateTime.Now.ToString("yyyyMMdd") + "&s=" + offset.ToString() + filter;
            // string.Format leaves a URL without placeholders unchanged. A single literal "{" or
            // "}" in the URL would make it throw FormatException.
            HttpWebRequest requestTaobao = (HttpWebRequest)WebRequest.Create(string.Format(UrlFormateTaobao, offset, offset));
            requestTaobao.Method = "GET";
            requestTaobao.AllowAutoRedirect = true;
            requestTaobao.Timeout = 20000;
            requestTaobao.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/6.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E)";
            requestTaobao.ProtocolVersion = HttpVersion.Version10;
            // This setting applies to the whole process, so it also changes TLS versions for every
            // later connection the program opens.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            HttpWebResponse responseTaobao = (HttpWebResponse)requestTaobao.GetResponse();
            string htmlTaobao = string.Empty;
            using (StreamReader reader = new StreamReader(responseTaobao.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
            {
                htmlTaobao = reader.ReadToEnd();
            }
            //淘宝有时会检测用户是否已经登录，检测到未登录系统会把用户跳转至登陆页面，此处解决
            if (responseTaobao.ResponseUri.OriginalString != null && (responseTaobao.ResponseUri.OriginalString.StartsWith("https://login.taobao.com") || responseTaobao.ResponseUri.OriginalString.StartsWith("http://login.tmall.com") || responseTaobao.ResponseUri.OriginalString.StartsWith("https://login.tmall.com")))
            {
                // The message box blocks the calling thread until the user closes it. The method
                // then returns null, so callers must read null as "no results, login required".
                MessageBox.Show("由于查询太频繁，淘宝强制要求登录，请在稍后弹出的窗口中登陆任意小号。\n如果不想登录小号，请重拨宽带或重启路由器，换个ip后，方可继续查询。", "请登录淘宝小号");
                Thread.Sleep(1000);
                return null;
            }
            // Skips the 8 letters of "auctions" plus the closing quote and colon, so the text
            // starts at the array's "[". If "auctions" is absent, IndexOf gives -1 and the cut
            // starts at index 9, and deserializing that text fails.
            string datastrTaobao = htmlTaobao.Substring(htmlTaobao.IndexOf("auctions") + 10);
            // Cuts off the comma and quote that come before "recommendAuctions", leaving only the
            // array. If that key is absent, Remove gets -3 and throws ArgumentOutOfRangeException,
            // which is not caught in this method.
            datastrTaobao = datastrTaobao.Remove(datastrTaobao.IndexOf("recommendAuctions") - 2);
            List<Dictionary<string, object>> list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(datastrTaobao);
            if (list == null || list.Count < 1)
                return null;
            // With at least one entry, the first pass returns the whole parsed list. Each entry is
            // one item's raw fields.
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    return list;
                }
                catch (Exception ex)
                {
                }
            }
            return null;
        }

        public static List<Dictionary<string, object>> GetTmall(string txtKeyWord, int pageIndex, string filter, string strTBCookies)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            // The mall shows 60 products per page, so pageIndex 1 gives s=60. The keyword is UTF-8
            // encoded here, unlike GetTaobao.
            int pageSize = 60;
            int offset = pageIndex * pageSize;
            string UrlFormateTmall = @"https://list.tmall.com/search_product.htm?q=" + Common.Util.UrlEncode(txtKeyWord, "utf-8") + "&type=p&s=" + offset + filter;
            HttpWebRequest requestTmall = (HttpWebRequest)WebRequest.Create(string.Format(UrlFormateTmall, offset, offset));
            requestTmall.Method = "GET";
            requestTmall.AllowAutoRedirect = true;
            requestTmall.Timeout = 20000;
            requestTmall.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/6.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E)";
            requestTmall.ProtocolVersion = HttpVersion.Version10;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            // Cookies are sent as a raw header string. Without valid ones, the mall may answer
            // with the login redirect checked below.
            requestTmall.Headers[HttpRequestHeader.Cookie] = strTBCookies;
            HttpWebResponse responseTmall = (HttpWebResponse)requestTmall.GetResponse();
            string htmlTmall = string.Empty;
            // The mall page is decoded as GBK, while GetTaobao reads its page as UTF-8.
            using (StreamReader reader = new StreamReader(responseTmall.GetResponseStream(), Encoding.GetEncoding("gbk")))
            {
                htmlTmall = reader.ReadToEnd();
            }
            //淘宝有时会检测用户是否已经登录，检测到未登录系统会把用户跳转至登陆页面，此处解决
            if (responseTmall.ResponseUri.OriginalString != null && (responseTmall.ResponseUri.OriginalString.StartsWith("https://login.taobao.com") || responseTmall.ResponseUri.OriginalString.StartsWith("http://login.tmall.com") || responseTmall.ResponseUri.OriginalString.StartsWith("https://login.tmall.com")))
            {
                // Unlike GetTaobao, no message is shown. The caller only receives null.
                Thread.Sleep(1000);
                return null;
            }
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(htmlTmall);
            HtmlAgilityPack.HtmlNodeCollection productList = null;
            // Each child div of the J_ItemList container is one product card. HtmlAgilityPack's
            // SelectNodes returns null, not an empty collection, when nothing matches.
            productList = doc.DocumentNode.SelectNodes("//div[@id='J_ItemList']/div");
            if (productList == null || productList.Count < 1)
            {
                return null;
            }
            if (productList != null && productList.Count > 0)
            {
                for (int j = 0; j < productList.Count; j++)
                {
                    try
                    {
                        HtmlAgilityPack.HtmlNode linkNode = productList[j].SelectSingleNode(".//h3[1]/a[1]");
                        // The title paragraph's first link replaces the h3 result, so only the
                        // productTitle link ends up supplying href and title.
                        linkNode = productList[j].SelectSingleNode(".//p[@class='productTitle']/a[1]");//根据样式获取Node会比较慢
                        // A card without a shop-name link, or a link without href or title, throws
                        // a NullReferenceException here or below. The catch then skips that card,
                        // so the list can be shorter than the number of cards.
                        string nick = productList[j].SelectSingleNode(".//a[@class='productShop-name']").InnerText.Replace("\r\n", "");
                        Dictionary<string, object> dr = new Dictionary<string, object>();
                        dr.Add("detail_url", linkNode.Attributes["href"].Value);
                        dr.Add("raw_title", linkNode.Attributes["title"].Value);
                        dr.Add("nick", nick);
                        list.Add(dr);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // This can be an empty list, not null, when every card on the page failed to
                // parse.
                return list;
            }
            return null;
        }
        #endregion
    }
}
