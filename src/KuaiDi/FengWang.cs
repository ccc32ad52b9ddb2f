/*
 * Sends one batch of tracking numbers, each paired with the same phone suffix, as a signed JSON
 * POST through a fixed proxy and returns the raw response body. The sign header is the Base64 MD5
 * of the JSON text followed by the app key and the timestamp. onceCount holds a batch size of 5
 * for callers, but onceQuery itself accepts a list of any length.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SolvaRen.Util;

namespace SolvaRen.KuaiDi
{
    class FengWang
    {
        public static int onceCount = 5;

        public static string onceQuery(List<string> orderList,string phoneStr)
        {
            string appKey = "YOUR_SF_APP_KEY";
            string url = "https://fns-edi.sit.sf-express.com:8020/v1/trace/query";
            string timeStampStr = Tool.GetTimeStamp(false);

            JObject bizObj = new JObject();
            JArray mailArray = new JArray();
            foreach (string item in orderList)
            {
                JObject one = new JObject();
                one["mailNo"] = item;
                one["phoneLastNumber"] = phoneStr;
                mailArray.Add(one);
            }
            bizObj["mailInfoList"] = mailArray;
            string bizStr = bizObj.ToString();

            // The hash input and the request body are the same bizStr string, so the signed text
            // and the sent text always agree. The timestamp is generated once and reused in the
            // header, so both carry the same value.
            string digestStr = bizStr + appKey + timeStampStr;
            MD5 md5Hash = MD5.Create();
            byte[] dataBytes = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(digestStr));
            digestStr = System.Convert.ToBase64String(dataBytes);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            WebProxy proxy = new WebProxy("203.0.113.35", 12808);
            webRequest.Proxy = proxy;
            webRequest.Method = "POST";
            webRequest.ContentType = "application/json;charset=UTF-8";
            webRequest.Headers.Add("appKey", appKey);
            webRequest.Headers.Add("timestamp", timeStampStr);
            webRequest.Headers.Add("sign", digestStr);
            webRequest.Headers.Add("format", "json");
            webRequest.Headers.Add("v", "1.0");

            byte[] payload = Encoding.UTF8.GetBytes(bizStr);
            webRequest.ContentLength = payload.Length;
            // ContentLength is set from the UTF-8 byte count, not the character count, before the
            // stream opens. The stream is closed before GetResponse is called, so the whole body
            // is written first.
            Stream writer = webRequest.GetRequestStream();
            writer.Write(payload, 0, payload.Length);
            writer.Close();

            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            using StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
            return sr.ReadToEnd();
        }

        public static void onceSqlAdd(JObject jsonData, string taskId)
        {
        }
    }
}
