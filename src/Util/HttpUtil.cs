/*
 * Two blocking HTTP helpers built on HttpWebRequest. Each takes a CookieContainer from the caller,
 * so cookies set by one response are sent with later requests that use the same container. Post
 * sends a dictionary as a form body and returns the response text. HttpDownloadTempFile streams a
 * GET response into the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SolvaRen.Util
{
    class HttpUtil
    {
        /// <summary>
        /// 以表单方式 POST（UTF-8），返回响应内容
        /// </summary>
        public static string Post(string url, Dictionary<string, string> dic, CookieContainer cookie)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> item in dic)
            {
                if (builder.Length > 0)
                    builder.Append("&");
                // Keys and values are percent-encoded as UTF-8, and a null value becomes an empty
                // field; for example {a: "x y", b: null} gives a=x%20y&b=.
                builder.AppendFormat("{0}={1}", Uri.EscapeDataString(item.Key), Uri.EscapeDataString(item.Value ?? ""));
            }
            byte[] data = Encoding.UTF8.GetBytes(builder.ToString());

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.CookieContainer = cookie;
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            // GetResponse throws a WebException for non-success status codes, so an error body is
            // never returned as a result.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 下载文件到临时目录，返回文件路径
        /// </summary>
        public static string HttpDownloadTempFile(string fileName, string url, CookieContainer cookie)
        {
            string path = Path.Combine(Path.GetTempPath(), fileName);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookie;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(file);
            }
            return path;
        }
    }
}
