/*
 * Fetches web pages over HTTP, cleans their text, cuts out the part between two markers, checks
 * for a newer program version and saves images to disk. getCode(url) sends the request and tidies
 * the HTML. getCode(url, start, end) retries that fetch and slices the result. JudgeVersion reads
 * a version and a link from that slice with StrOper.Find. Download works on its own, and the class
 * keeps no state between calls.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;

namespace Tianya
{
    public class Web
    {
        public string GetHtmlHC(string url)
        {
            return null;
        }

        /// <summary>
        /// Returns null unless the page shows a newer version; otherwise element 0 holds the
        /// download URL and element 1 a prompt naming both versions. Example: the page gives
        /// "1.2.0" and p_sCurr is "1.1.5", so CompareTo is greater than zero and the array is
        /// returned.
        /// </summary>
        public string[] JudgeVersion(String p_sCurr) {
            string[] retStrings = null;
            string sCode = getCode("http://updates.example/", " class=\"nick fc03\"", "</div></div>");
            if (sCode != null) {
                // The lookarounds take the first text that sits between a '>' and the following
                // "</" as the version string.
                string sVer = StrOper.Find(sCode, @"(?<=>)[^<>]+(?=</)");
                if (Version.TryParse(sVer, out Version oVer) && oVer.CompareTo(new Version(p_sCurr)) > 0)
                {
                    retStrings = new string[2];
                    // The link is the first text that follows "p>", the end of a p start tag.
                    string sUrl = StrOper.Find(sCode, @"(?<=p>)[^<>]+(?=</)");
                    retStrings[0] = sUrl;
                    retStrings[1] = "您当前的版本是：" + p_sCurr + "，目前最新版本是：" + sVer + "\n\n是否打开"+sUrl+"下载最新版本？";
                }
            }
            return retStrings;
        }




        /// <summary>
        /// Tries up to four fetches (i runs 0 to 3) and stops at the first non-null result. Returns
        /// null if every fetch fails, "" if start is absent, and the rest of the page if end is
        /// absent. Example: "a&lt;b&gt;X&lt;/b&gt;" with "&lt;b&gt;" and "&lt;/b&gt;" gives "X".
        /// </summary>
        public string getCode(string url, string start, string end)
        {
            string sCode = null;
            for (int i = 0; i <= 3; i++)
            {
                sCode = getCode(url);
                if (sCode != null) break;
            }
            if (sCode != null && start != "" && end != "")
            {
                int n = sCode.IndexOf(start);
                if(n<0) return "";//没有找到
                // Cutting off the text up to the start marker makes the search for end begin after
                // it.
                sCode = sCode.Substring(n + start.Length);
                n = sCode.IndexOf(end);
                if (n >= 0)
                    return sCode.Substring(0, n);
                else
                    return sCode;
            }
            else
                return sCode;
        }


        /// <summary>
        /// 获取网页页面内容
        /// </summary>
        public string getCode(string url)
        {
            if (!url.StartsWith("http://"))
            {
                url = "http://"+url;
            }
            if (url.IndexOf('/', 7) < 0)
            {
                url += "/";
            }
            Console.WriteLine(url);
            string content = "";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            StreamReader reader = null;


            try
            {
                request = (HttpWebRequest)WebRequest.Create(new Uri(url));
                request.Timeout = 30000;
                request.Referer = "http://bbs.tianya.cn";
                request.UserAgent = "Mozilla";
                
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    reader = new StreamReader(
                        response.GetResponseStream(), Encoding.GetEncoding(response.CharacterSet));
                    content = reader.ReadToEnd();
                    reader.Close();
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取网页失败", ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (request != null)
                    request.Abort();
                if (response != null)
                    response.Close();
            }

            if (content != null)
            {
                // Deletes line breaks, tabs and full-width spaces, then deletes any run of two or
                // more whitespace characters entirely.
                content = Regex.Replace(content, @"[\n\t\r\t　]", "");
                content = Regex.Replace(content, @"\s{2,}", "");
                content = Regex.Replace(content, @"(?<=>)\s+(?=<)", "");
                content = Regex.Replace(content, @"\\/", "/");
                content = content.Replace("&quot;", "\"");
                // Runs after the &quot; step, so "&amp;quot;" ends as "&quot;" and not as a quote.
                content = content.Replace("&amp;", "&");
                content = content.Replace("&lt;", "<");
                content = content.Replace("&gt;", ">");
                content = content.Replace("&nbsp;", " ");
            }
            return content;
        }


        /// <summary>
        /// Saves the file under the text after the last '/'. Returns false without fetching if that
        /// file already exists and is longer than 10 bytes, so smaller files are fetched again.
        /// </summary>
        public bool Download(string url, string path)
        {
            bool dr = false;
            string fileName = url.Substring(url.LastIndexOf('/') + 1);
            string saveFileName = Path.Combine(path, fileName);

            if (File.Exists(saveFileName))
            {
                FileInfo fi = new FileInfo(saveFileName);
                if (fi.Exists && fi.Length>10)
                {
                    return false;
                }
            }


            if (!url.StartsWith("http://"))
            {
                url = "http://" + url;
            }

            HttpWebRequest hwq = (HttpWebRequest)HttpWebRequest.Create(url);
            hwq.Referer = "http://bbs.tianya.cn/";
            hwq.ServicePoint.Expect100Continue = false;
            hwq.Method = "GET";
            hwq.KeepAlive = true;
            // The content type comes from the extension, so "x/a.jpg" gives "image/jpg".
            hwq.ContentType = "image/" + fileName.Substring(fileName.LastIndexOf('.') + 1);

            Stream s = null;
            HttpWebResponse hws = null;
            try
            {
                //获取响应 
                hws = (HttpWebResponse)hwq.GetResponse();
                if (hws.StatusCode == HttpStatusCode.OK)
                {
                    s = hws.GetResponseStream();
                    // A response that does not decode as an image throws, and the catch returns
                    // false.
                    using (Image oImg = Image.FromStream(s)) { oImg.Save(saveFileName); }
                    dr = true;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                dr = false;
            }
            finally
            {
                if (hws != null) hws.Close();
                if (s != null) s.Close();
            }
            return dr;
        }

    }
}
