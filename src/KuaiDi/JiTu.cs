/*
 * Queries a batch of waybill codes in one signed form POST and turns the JSON reply into one
 * SQLite UPDATE per waybill on the task's item table. onceQuery returns raw text. The caller
 * parses it and, when msg equals "success", passes it to onceSqlAdd, which writes all rows through
 * SQLite.ExecuteSqlTran. Each row gets a status taken from the first scan entry, the full scan
 * history, the first and last scan times, and hour spans between them and now.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SolvaRen.Util;

namespace SolvaRen.KuaiDi
{
    class JiTu
    {
        public static int onceCount = 30;

        public static string onceQuery(List<string> orderList)
        {
            string apiAccount = "YOUR_JT_API_ACCOUNT";
            string key = "YOUR_JT_PRIVATE_KEY";
            string url = Tool.getConfig("JT_URL");

            // Codes are joined with commas into one billCodes string and wrapped into JSON by
            // hand. For example, [A1, B2] yields {"billCodes":"A1,B2"}, and an empty list yields
            // {"billCodes":""}.
            string bizContent = "{\"billCodes\":\"";
            for (int plus = 0; plus < orderList.Count; plus++)
            {
                bizContent = bizContent + orderList[plus];
                if (plus != (orderList.Count-1))
                {
                    bizContent = bizContent + ",";
                }
            }
            bizContent = bizContent + "\"}";

            string requestData = "bizContent=" + bizContent;
            // The digest is the Base64 MD5 of the bizContent JSON followed by the key, without the
            // timestamp, so it depends only on the code list. The timestamp goes in its own
            // header.
            string bizStr = bizContent + key;
            MD5 md5Hash = MD5.Create();
            byte[] dataBytes = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(bizStr));
            bizStr = Convert.ToBase64String(dataBytes);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            webRequest.Headers.Add("apiAccount", apiAccount);
            webRequest.Headers.Add("timestamp", Tool.GetTimeStamp(false));
            webRequest.Headers.Add("digest", bizStr); 

            byte[] payload = Encoding.UTF8.GetBytes(requestData);
            webRequest.ContentLength = payload.Length;
            Stream writer = webRequest.GetRequestStream();
            writer.Write(payload, 0, payload.Length);
            writer.Close();

            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            using StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
            return sr.ReadToEnd();
        }

        public static void onceSqlAdd(JObject jsonData,string taskId)
        {
            List<string> sqlStrList = new List<string>();
            // Expects data to be an array of objects, each with billCode and details. A missing
            // details array throws, and since nothing here catches it, the whole batch stops
            // before ExecuteSqlTran runs.
            foreach (JObject item in jsonData["data"].ToArray())
            {
                JArray details = item["details"] as JArray;
                string checkTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // With no scans, the row is marked done (state '1') with info_count 0, and the
                // same no-logistics text goes into both info and type.
                if (details.Count < 1)
                {
                    sqlStrList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + checkTime + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + item["billCode"].ToString().Trim().Replace("'", "''") + "';");
                }
                else
                {
                    //quanxiang
                    string wuliuStr = "";
                    //shi qianshou
                    string typeStr = "";
                    // details[0] is treated as the newest scan. Its scanType text alone picks one
                    // of three status labels, and the first match wins.
                    if (details[0]["scanType"].ToString().IndexOf("签收") != -1 || details[0]["scanType"].ToString().IndexOf("出库扫描") != -1)
                    {
                        typeStr = "已签收";
                    }
                    else if (details[0]["scanType"].ToString().IndexOf("代收") != -1)
                    {
                        typeStr = "代收";
                    }
                    else
                    {
                        typeStr = "运输中";
                    }

                    // Builds the history in array order as "scanTime | desc" blocks separated by
                    // blank lines. A missing desc adds an empty string instead of throwing.
                    foreach (JObject t in details)
                    {
                        wuliuStr = wuliuStr + t["scanTime"].ToString() + " | " + t["desc"]?.ToString() + "\n\n";
                    }
                    // A return marker anywhere in the joined history overrides the status with the
                    // exception label, even when the first scan looked signed.
                    if (wuliuStr.IndexOf("退回") != -1)
                    {
                        typeStr = "异常件";
                    }

                    // The last entry is the oldest scan and the first is the newest. For example,
                    // 10:00 (last) and 16:30 (first) give 6.5 hours, passed to Tool.time2hour as
                    // text. The two "to now" spans use the current clock.
                    DateTime oldTime = Convert.ToDateTime(details[details.Count - 1]["scanTime"]);
                    DateTime newTime = Convert.ToDateTime(details[0]["scanTime"]);
                    string oldTimeStr = Tool.time2hour((newTime - oldTime).TotalHours.ToString());
                    string fromSendStr = Tool.time2hour((DateTime.Now - oldTime).TotalHours.ToString());
                    string fromNewStr = Tool.time2hour((DateTime.Now - newTime).TotalHours.ToString());

                    // All values except taskId, the count and checkTime go through
                    // Tool.resetInfoStr before being quoted. state '1' marks the row as queried,
                    // which is what MyKuaiDi.rateUpdate counts as progress.
                    sqlStrList.Add(string.Format(@"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
                            info='{3}',
                            type='{4}',
                            send_time='{5}',
                            new_time='{6}',
                            time_com='{7}',
                            state='1',
                            now_province = '{8}',
                            now_city= '{9}',
                            send_time_to_now='{10}',
                            new_time_to_now='{11}'
                            WHERE order_number = '{12}';", taskId, details.Count, checkTime,
                                    Tool.resetInfoStr(wuliuStr),
                                    Tool.resetInfoStr(typeStr),
                                    Tool.resetInfoStr(details[details.Count - 1]["scanTime"]),
                                    Tool.resetInfoStr(details[0]["scanTime"]),
                                    Tool.resetInfoStr(oldTimeStr),
                                    Tool.resetInfoStr(details[0]["scanNetworkProvince"]),
                                    Tool.resetInfoStr(details[0]["scanNetworkCity"]),
                                    Tool.resetInfoStr(fromSendStr),
                                    Tool.resetInfoStr(fromNewStr),
                                    Tool.resetInfoStr(item["billCode"].ToString().Trim())));
                }
            }
            // All updates of the batch run in one transaction call. An empty data array still
            // makes the call, with an empty list.
            SQLite.ExecuteSqlTran(sqlStrList);
        }
    }
}
