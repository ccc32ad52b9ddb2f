/*
 * Queries parcel-tracking web services and turns each waybill's trace into SQL UPDATE statements
 * on a per-task table named task_item_ plus the task id. Each class pairs an onceQuery that
 * fetches raw response text with an onceSqlAdd that parses that text, picks a status, builds a
 * newest-first event log and hour spans, and produces one UPDATE per order. ShenTong sends many
 * numbers per request and executes its statements as soon as they are built, through
 * SQLite.ExecuteSqlTran. AliAPI, YuanTong and ZhongTong query one number per call and collect
 * statements in a locked instance list, which their run...Sql method executes and then clears, so
 * every onceSqlAdd must finish before that run step. Orders with no usable trace get info_count 0
 * and type 无物流, and every row written here gets state 1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SolvaRen.Util;

namespace SolvaRen.KuaiDi
{
    /// <summary>
    /// Sends a whole batch of waybill numbers in one signed form POST, then writes a row for every
    /// number in that batch in a single database call.
    /// </summary>
    class ShenTong
    {
        /// <summary>
        /// Batch size for slicing order lists before onceQuery. It is static and public, so a
        /// change affects every caller. onceQuery itself sends whatever list it is given and never
        /// checks this limit.
        /// </summary>
        public static int onceCount = 20;/*申通一般来说50个1次返回没有错，因此跑的时候每次20个封装数据，500个订单下只需要25个包就可以运行完全*/
        /// <summary>
        /// Returns the raw UTF-8 response body for the batch. It builds the JSON content, signs it
        /// with shenTongCalculateDigest and posts it as form fields. There is no retry, so any
        /// WebClient exception reaches the caller.
        /// </summary>
        public static string onceQuery(List<string> orderList)
        {
            string orderString = "";
            // Example: ["A1","B2"] becomes "A1","B2", and the content becomes
            // {"waybillNoList":["A1","B2"]}. An empty list gives an empty array.
            for (int index = 0; index < orderList.Count; index++)
            {
                orderString += "\"" + orderList[index] + "\"";
                // The comma is left out after the last number, so the JSON array never ends with a
                // trailing comma.
                if (index != orderList.Count - 1)
                {
                    orderString += ",";
                }
            }
            //构造申通数据包
            string content = "{\"waybillNoList\":[" + orderString + "]}";
            byte[] Result = null;
            String URL = Tool.getConfig("STO_URL");
            using (WebClient wc = new WebClient())
            {
                NameValueCollection param = new NameValueCollection();
                string secretKey = "YOUR_STO_SECRET_KEY";
                // The digest covers exactly the content string sent below. Changing content after
                // this line would make the signature stop matching.
                string sign = shenTongCalculateDigest(content, secretKey);
                param.Add("content", content);
                param.Add("data_digest", sign);
                param.Add("api_name", "STO_TRACE_QUERY_COMMON");
                param.Add("from_appkey", "YOUR_STO_APP_KEY");
                param.Add("from_code", "YOUR_STO_APP_KEY");
                param.Add("to_appkey", "sto_trace_query");
                param.Add("to_code", "sto_trace_query");
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // UploadValues form-encodes the collection and blocks until the body arrives. An
                // HTTP error status surfaces as a WebException thrown out of onceQuery.
                Result = wc.UploadValues(URL, "POST", param);
            }
            return Encoding.UTF8.GetString(Result);
        }
        /// <summary>
        /// Appends the secret to the content, hashes the UTF-8 bytes with MD5 and Base64-encodes
        /// the 16-byte hash. The result is always 24 characters ending in "==".
        /// </summary>
        public static string shenTongCalculateDigest(string content, string secretKey)
        {
	        string str = content + secretKey;
	        MD5 md5 = MD5.Create();
	        byte[] val_byte = Encoding.GetEncoding("utf-8").GetBytes(str);
	        byte[] md5_val_byte = md5.ComputeHash(val_byte);
	        return Convert.ToBase64String(md5_val_byte);
        }
        /// <summary>
        /// Expects jsonData["data"] to be an object whose property names are waybill numbers and
        /// whose values are event arrays. Index 0 is treated as the latest event and the last index
        /// as the earliest. All statements are collected first and executed together at the end.
        /// </summary>
        public static void onceSqlAdd(JObject jsonData, string taskId, List<string> orderListNumber)
        {
            /*执行批量引用*/
            List<string> SqlList = new List<string>();
            /*读取一波时间*/
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Loops over the requested numbers rather than the response, so a number missing from
            // the response still gets a no-logistics row.
            foreach (string symbol in orderListNumber)
            {
                JArray orderArr = null;
                Boolean Flag = false;
                // This is a linear scan of the response for each number, so n numbers against m
                // properties costs n×m comparisons.
                foreach (JToken jtoken in jsonData["data"].Children())
                {
                    JProperty property = jtoken as JProperty;
                    // orderArr is set before the name check so that after the break it holds the
                    // matching array. When nothing matches, Flag stays false and the leftover
                    // array is ignored.
                    orderArr = property.Value as JArray;
                    // Only the response name is trimmed. The requested number must already be free
                    // of surrounding spaces to match.
                    if (property.Name.Trim().Equals(symbol))
                    {
                        //说明有物流信息,执行入库即可
                        Flag = true;
                        break;
                    }
                }
                if (!Flag)
                {
                    //添加无物流信息
                    SqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + symbol.Replace("'", "''") + "';");
                    continue;
                }
                //没有新物流的情况下，添加无物流信息
                if (orderArr.Count < 1)
                {
                    SqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + symbol.Replace("'", "''") + "';");
                    continue;
                }
                string info = "";
                string logisticsType = "";
                string zhongliang = "无";
                // Weight comes from the last element, which is treated as the earliest event. When
                // the key is absent, the value stays 无.
                if (orderArr[orderArr.Count - 1]["weight"] != null)
                {
                    zhongliang = orderArr[orderArr.Count - 1]["weight"].ToString();
                }
                // Status comes from the latest event's scanType. 签收 is tested before 代收, so a
                // scanType containing both counts as signed.
                if (orderArr[0]["scanType"].ToString().IndexOf("签收") != -1)
                {
                    logisticsType = "已签收";
                }
                else if (orderArr[0]["scanType"].ToString().IndexOf("代收") != -1)
                {
                    logisticsType = "代收";
                }
                else
                {
                    logisticsType = "运输中";
                }
                // Entries are appended in array order, so the log reads newest first. Each line is
                // "opTime | 【scanType】memo" followed by a blank line, and a null memo adds
                // nothing.
                foreach (JObject entry in orderArr)
                {
                    info += entry["opTime"].ToString() + " | " + string.Format("【{0}】", entry["scanType"]) + entry["memo"]?.ToString() + "\n\n";
                }
                //设置物流状态
                if (info.IndexOf("退回") != -1)
                {
                    // A 退回 anywhere in the combined log overrides whichever status was chosen
                    // above.
                    logisticsType = "异常件";
                }
                //计算派件时间
                DateTime StartDate = Convert.ToDateTime(orderArr[orderArr.Count - 1]["opTime"]);
                DateTime EndDate = Convert.ToDateTime(orderArr[0]["opTime"]);
                // time_com spans earliest to latest event, send_time_to_now spans earliest event
                // to now, and new_time_to_now spans latest event to now.
                string time_com = Tool.time2hour((EndDate - StartDate).TotalHours.ToString());
                string send_time_to_now = Tool.time2hour((DateTime.Now - StartDate).TotalHours.ToString());
                string new_time_to_now = Tool.time2hour((DateTime.Now - EndDate).TotalHours.ToString());
                //执行物流入库，速度真的一言难尽，因此必须优化入库了
                //减少频繁插入的状况
                SqlList.Add(string.Format(
                    @"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
                            info='{3}',
                            type='{4}',
                            send_time='{5}',
                            new_time='{6}',
                            time_com='{7}',
                            state='1',
                            zhongliang = '{8}',
                            now_province = '{9}',
                            now_city= '{10}',
                            send_time_to_now='{11}',
                            new_time_to_now='{12}'
                            WHERE order_number = '{13}';",
                    taskId,
                    orderArr.Count,
                    timeStr,
                    Tool.resetInfoStr(info),
                    Tool.resetInfoStr(logisticsType),
                    Tool.resetInfoStr(orderArr[orderArr.Count - 1]["opTime"]),/*发货时间*/
                    Tool.resetInfoStr(orderArr[0]["opTime"]),
                    Tool.resetInfoStr(time_com),
                    zhongliang.Replace("'", "''"),
                    Tool.resetInfoStr(orderArr[0]["opOrgProvinceName"]),
                    Tool.resetInfoStr(orderArr[0]["opOrgCityName"]),
                    Tool.resetInfoStr(send_time_to_now),
                    Tool.resetInfoStr(new_time_to_now),
                    Tool.resetInfoStr(symbol)
                    ));
            }
            // Runs every statement for the batch in one call. With an empty orderListNumber the
            // list passed is empty.
            SQLite.ExecuteSqlTran(SqlList);
        }
    }
    /// <summary>
    /// Queries one number plus phone per request, retries empty results, and buffers statements in
    /// AliyunSqlList until runYuanTongSql executes them.
    /// </summary>
    class AliAPI
    {
        /// <summary>
        /// onceQuery only ever reads orderList[0], so any further elements are ignored.
        /// </summary>
        public int onceCount = 1;/*阿里api封装数据*/
        /// <summary>
        /// Shared buffer filled by onceSqlAdd. Every access locks the list itself, so several
        /// threads may add rows at once.
        /// </summary>
        public List<string> AliyunSqlList = new List<string>();
        /// <summary>
        /// Calls getWebInfo once and then up to three more times. It waits 500 ms before each retry
        /// and stops at the first result that is not "{}".
        /// </summary>
        public String onceQuery(List<string> orderList,string phone)
        {
            string rs = getWebInfo(orderList[0],phone);
            int i = 0;
            // Trace: i goes 0→1, 1→2, 2→3, and the loop ends, so there are at most four calls and
            // 1.5 s of sleeping in total.
            while (i <= 2)
            {
                // Only the exact "{}" text counts as failure. An error body returned by the
                // service passes through to onceSqlAdd unchanged.
                if (rs.Equals("{}")){
                    System.Threading.Thread.Sleep(500);
                    i += 1;
                    rs = getWebInfo(orderList[0], phone);
                }else
                {
                    break;
                }
            }
            if (rs.Equals("{}"))//请求全部失败，不当作无物流
                throw new Exception("阿里云接口请求失败：" + orderList[0]);
            return rs;
        }
        /// <summary>
        /// Posts mobile and number as a form body with an APPCODE Authorization header. It returns
        /// the response text, or "{}" when no body can be read.
        /// </summary>
        public string getWebInfo(string number, string phone)
        {
            String host = Tool.getConfig("ALI_URL");
            String path = "/express/query-v2";
            String method = "POST";
            String appcode = "YOUR_ALIYUN_APPCODE";
            String querys = "";
            String bodys = "mobile="+ phone + "&number="+ number;
            String url = host + path;
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            if (0 < querys.Length)
            {
                url = url + "?" + querys;
            }

            if (host.Contains("https://"))
            {
                // This assigns the process-wide ServicePointManager callback, which affects every
                // request made through ServicePointManager in the process. The callback is
                // reassigned on each https call.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
            }
            else
            {
                httpRequest = (HttpWebRequest)WebRequest.Create(url);
            }
            httpRequest.Method = method;
            httpRequest.Headers.Add("Authorization", "APPCODE " + appcode);
            httpRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            if (0 < bodys.Length)
            {
                byte[] data = Encoding.UTF8.GetBytes(bodys);
                // Opening and writing the request stream happens outside the try blocks.
                // Connection failures at this step propagate to onceQuery instead of becoming
                // "{}".
                using (Stream stream = httpRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            try
            {
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // On an HTTP error status, WebException carries the response, so its body is read
                // like a success body. When there is no response at all, ex.Response is null and
                // the next block falls into its catch.
                httpResponse = (HttpWebResponse)ex.Response;
            }

            try
            {
                Stream st = httpResponse.GetResponseStream();
                using StreamReader reader = new StreamReader(st, Encoding.GetEncoding("utf-8"));
                return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                // The "{}" sentinel is what onceQuery tests to decide whether to retry.
                return "{}";
            }
        }
        /// <summary>
        /// Accepts the server certificate only when the SSL policy reports no errors.
        /// </summary>
        public static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Parses one response and appends exactly one UPDATE to AliyunSqlList. A code other than
        /// 200 gives a plain no-logistics row. A missing or empty trace gives a no-logistics row
        /// that still records data.expressCompanyName.
        /// </summary>
        public void onceSqlAdd(string jsonDataStr, string taskId, string orderNumberStr)
        {
            /*读取一波时间*/
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // JObject.Parse throws on text that is not a JSON object. The exception leaves the
            // method and no row is added.
            JObject aliJsonData = JObject.Parse(jsonDataStr);
            JArray orderArr = new JArray();
            // code is read through int.Parse, so a missing or non-numeric code throws instead of
            // choosing a branch.
            if (int.Parse(aliJsonData["code"].ToString()) != 200)
            {
                string SqlStr = "UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "',info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';";
                lock (AliyunSqlList)
                {
                    AliyunSqlList.Add(SqlStr);
                }
            }
            else
            {
                try
                {
                    try
                    {
                        // When logisticsTraceDetails is absent or not an array, the "as" cast
                        // yields null. The Count check below then throws, and the outer catch
                        // writes the company-only no-trace row.
                        orderArr = aliJsonData["data"]["logisticsTraceDetails"] as JArray;
                    }catch
                    {
                        string noTraceSql = "UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "',company= '" + Tool.resetInfoStr(aliJsonData["data"]["expressCompanyName"]) + "',info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';";
                        lock (AliyunSqlList)
                        {
                            AliyunSqlList.Add(noTraceSql);
                        }
                        return;
                    }
                    if (orderArr.Count < 1)
                    {
                        string noTraceSql = "UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "',company= '" + Tool.resetInfoStr(aliJsonData["data"]["expressCompanyName"]) + "',info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';";
                        lock(AliyunSqlList)
                        {
                            AliyunSqlList.Add(noTraceSql);
                        }
                        return;
                    }
                }
                catch (Exception)
                {
                    string noTraceSql = "UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "',company= '" + Tool.resetInfoStr(aliJsonData["data"]["expressCompanyName"]) + "',info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';";
                    lock (AliyunSqlList)
                    {
                        AliyunSqlList.Add(noTraceSql);
                    }
                    return;
                }
                string info = "";
                string logisticsType = "";
                // aliJsonData is rebound to the data object, so every later field lookup,
                // including expressCompanyName, reads from data.
                aliJsonData = aliJsonData["data"] as JObject;
                // Status here comes from the summary field logisticsStatusDesc, not from the
                // individual events.
                if (aliJsonData["logisticsStatusDesc"].ToString().IndexOf("签收") != -1)
                {
                    logisticsType = "已签收";
                }
                else if (aliJsonData["logisticsStatusDesc"].ToString().IndexOf("代收") != -1)
                {
                    logisticsType = "代收";
                }
                else
                {
                    logisticsType = "运输中";
                }
                // Index 0 is treated as the earliest event. The loop runs backwards so the log
                // reads newest first. Each time is Unix milliseconds converted to local time and
                // formatted as yyyy-MM-dd HH:mm:ss.
                for (int i=orderArr.Count-1;i>=0;i--)
                {
                    JObject entry = orderArr[i] as JObject;
                    DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(entry["time"].ToString())).LocalDateTime;
                    string zhonghexintime = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    info += zhonghexintime + " | " + entry["areaName"]?.ToString() + " " + entry["desc"]?.ToString() + "\n\n";
                }
                if (info.IndexOf("退回") != -1)
                {
                    logisticsType = "异常件";
                }
                //计算派件时间
                DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(orderArr[0]["time"].ToString())).LocalDateTime;
                DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(orderArr[orderArr.Count-1]["time"].ToString())).LocalDateTime;
                string time_com= Tool.time2hour((EndDate - StartDate).TotalHours.ToString());
                string send_time_to_now= Tool.time2hour((DateTime.Now - StartDate).TotalHours.ToString());
                string new_time_to_now = Tool.time2hour((DateTime.Now - EndDate).TotalHours.ToString());
                string now_province = "";
                string now_city = "";

                try
                {
                    // areaName of the newest event is split on commas. "P,C" gives province P and
                    // city C. With no comma, index 1 throws after the province is set, so only the
                    // city stays empty.
                    now_province = orderArr[orderArr.Count - 1]["areaName"].ToString().Split(',')[0];
                    now_city= orderArr[orderArr.Count - 1]["areaName"].ToString().Split(',')[1];
                }catch(Exception s)
                {

                }


                //执行物流入库，速度真的一言难尽，因此必须优化入库了
                //减少频繁插入的状况
                string SqlStr = string.Format(
                    @"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
                            company='{3}',
                            info='{4}',
                            type='{5}',
                            send_time='{6}',
                            new_time='{7}',
                            time_com='{8}',
                            state='1',
                            now_province = '{9}',
                            now_city= '{10}',
                            send_time_to_now='{11}',
                            new_time_to_now='{12}'
                            WHERE order_number = '{13}';",
                            taskId,
                            orderArr.Count,
                            timeStr,
                            Tool.resetInfoStr(aliJsonData["expressCompanyName"]),/*添加物流公司*/
                            Tool.resetInfoStr(info),
                            Tool.resetInfoStr(logisticsType),
                            Tool.resetInfoStr(StartDate),/*发货时间*/
                            Tool.resetInfoStr(EndDate),
                            Tool.resetInfoStr(time_com),
                            now_province.Replace("'", "''"),
                            now_city.Replace("'", "''"),
                            Tool.resetInfoStr(send_time_to_now),
                            Tool.resetInfoStr(new_time_to_now),
                            Tool.resetInfoStr(orderNumberStr)
                    );
                // Locking keeps this Add from interleaving with runYuanTongSql executing and
                // clearing the same list.
                lock(AliyunSqlList)
                {
                    AliyunSqlList.Add(SqlStr);
                }
                
            }
        }
        /*计算出签名*/
        public string Encrypt(string str)
        {
            // Produces uppercase hex of MD5 over Encoding.Default bytes. The 16 hash bytes become
            // 32 characters, and a byte 0x0A becomes "0A".
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(str));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Holding the lock across both execute and Clear means no row added in between can be
        /// cleared without having been executed.
        /// </summary>
        public void runYuanTongSql()
        {
            lock(AliyunSqlList)
            {
                SQLite.ExecuteSqlTran(AliyunSqlList);
                AliyunSqlList.Clear();
            }
        }
    }

    /*圆通一口一个字符串并不是json，坑爹啊5g速度看的都快发晕*/
    class YuanTong
    {
        /// <summary>
        /// Throughput is one waybill per request. onceQuery and getWebInfo only read orderList[0].
        /// </summary>
        public int onceCount = 1;/*圆通圆通限制1个1个执行*/
        /// <summary>
        /// Buffer shared across threads. Every Add, and the execute-and-clear step, locks the list
        /// itself.
        /// </summary>
        public List<string> YuanTongSqlList = new List<string>();
        /// <summary>
        /// Uses the same "{}" retry pattern as AliAPI: up to four calls with 500 ms waits, and it
        /// throws if all of them fail.
        /// </summary>
        public string onceQuery(List<string> orderList)
        {
            string rs = getWebInfo(orderList);
            int i = 0;
            while (i <= 2)
            {
                if (rs.Equals("{}"))
                {
                    System.Threading.Thread.Sleep(500);
                    i += 1;
                    rs = getWebInfo(orderList);
                }
                else
                {
                    break;
                }
            }
            if (rs.Equals("{}"))//请求全部失败，不当作无物流
                throw new Exception("圆通接口请求失败：" + orderList[0]);
            return rs;
        }
        /// <summary>
        /// Builds a signed form body for the trace method and posts it. Any exception while getting
        /// or reading the response becomes "{}".
        /// </summary>
        public string getWebInfo(List<string> orderList)
        {
            string url = Tool.getConfig("YTO_URL") + "/YOUR_YTO_USER_ID";//接口请求地址
            string userID = "YOUR_YTO_USER_ID";
            string appkey = "YOUR_YTO_APP_KEY";//注册分配的appkey
            string secret = "YOUR_YTO_SECRET";//注册分配的appKey对应的密钥，添加账号后通过邮件方式发送
            string method = "yto.Marketing.WaybillTrace";//接口方法名
            string format = "JSON";//请求参数的格式（JSON\XML）
            string v = "1.01";//接口版本
            // The timestamp is computed once and used in both the signature and the body. The two
            // must carry the same value for the signature to match.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//时间戳
            string param = "{\"Number\":\"" + orderList[0] + "\"}";//JSON请求参数，具体结构参考api文档

            // Keys and values are concatenated in name order: app_key, format, method, timestamp,
            // user_id, v. The secret is prepended before hashing with Encrypt.
            string signString = "app_key" + appkey + "format" + format + "method" + method
                + "timestamp" + timestamp + "user_id" + userID + "v" + v;//app_key+format+method+timestamp+user_id+v
            signString = Encrypt(secret + signString);//先对字符串进行md5加密，然后转成大写

            string sendString = "sign=" + signString + "&app_key=" + appkey + "&method="
            + method + "&format=" + format + "&timestamp=" + timestamp + "&user_id=" + userID + "&v=" + v + "&param=" + param;//拼接请求参数
            byte[] sendData = Encoding.UTF8.GetBytes(sendString);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Method = "POST";
            request.ContentLength = sendData.Length;
            // The request stream is opened and written before the try, so failures there propagate
            // rather than returning "{}".
            Stream writer = request.GetRequestStream();//获取用于写入请求数据的Stream对象
            writer.Write(sendData, 0, sendData.Length);
            writer.Close();
            try
            {
                using HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();//获取响应的信息
                using StreamReader readerReadToEnd = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);//从该request对象中流
                return readerReadToEnd.ReadToEnd();
            }
            catch(Exception e)
            {
                return "{}";
            }
        }
        /// <summary>
        /// Text starting with "{" is treated as a no-trace answer. Any other text must parse as a
        /// JSON array of events.
        /// </summary>
        public void onceSqlAdd(string jsonDataStr, string taskId, string orderNumberStr)
        {
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The object is still parsed, so malformed text starting with "{" throws here and no
            // row is added.
            if (jsonDataStr.StartsWith("{"))
            {
                JObject itemJsonData = JObject.Parse(jsonDataStr);
                string SqlStr = "UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';";
                lock(YuanTongSqlList)
                {
                    YuanTongSqlList.Add(SqlStr);
                }
            }
            else
            {
                // Index 0 is treated as the earliest event, giving the send time and weight, and
                // the last index as the latest, giving status and new_time. This branch always
                // writes empty now_province and now_city.
                JArray itemJsonData=JArray.Parse(jsonDataStr);
                string info = "";
                string logisticsType = "";
                string zhongliang= "无";
                // Weight is read from the earliest event. When it is absent, the value stays 无.
                if (itemJsonData[0]["weight"] != null)
                {
                    zhongliang = itemJsonData[0]["weight"].ToString();
                }
                // Status is chosen from the latest event's processInfo, with 签收 tested before 代收.
                if (itemJsonData[itemJsonData.Count - 1]["processInfo"].ToString().IndexOf("签收") != -1)
                {
                    logisticsType = "已签收";
                }
                else if (itemJsonData[itemJsonData.Count - 1]["processInfo"].ToString().IndexOf("代收") != -1)
                {
                    logisticsType = "代收";
                }
                else
                {
                    logisticsType = "运输中";
                }
                // Walks backwards so the log lists the newest event first, each as "upload_Time |
                // processInfo".
                for (int i = itemJsonData.Count-1; i > -1; i--)
                {
                    JObject entry = itemJsonData[i] as JObject;
                    info += entry["upload_Time"].ToString() + " | " + entry["processInfo"]?.ToString() + "\n\n";
                }
                if (info.IndexOf("退回") != -1)
                {
                    logisticsType = "异常件";
                }
                //计算派件时间
                DateTime StartDate = Convert.ToDateTime(itemJsonData[0]["upload_Time"]);
                DateTime EndDate = Convert.ToDateTime(itemJsonData[itemJsonData.Count-1]["upload_Time"]);
                string time_com = Tool.time2hour((EndDate - StartDate).TotalHours.ToString());
                string send_time_to_now = Tool.time2hour((DateTime.Now - StartDate).TotalHours.ToString());
                string new_time_to_now = Tool.time2hour((DateTime.Now - EndDate).TotalHours.ToString());
                //执行物流入库，速度真的一言难尽，因此必须优化入库了
                //减少频繁插入的状况
                string SqlStr = string.Format(
                    @"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
                            info='{3}',
                            type='{4}',
                            send_time='{5}',
                            new_time='{6}',
                            time_com='{7}',
                            state='1',
                            zhongliang = '{8}',
                            now_province = '',
                            now_city= '',
                            send_time_to_now='{9}',
                            new_time_to_now='{10}'
                            WHERE order_number = '{11}';",
                            taskId,
                            itemJsonData.Count,
                            timeStr,
                            Tool.resetInfoStr(info),
                            Tool.resetInfoStr(logisticsType),
                            Tool.resetInfoStr(itemJsonData[0]["upload_Time"]),/*发货时间*/
                            Tool.resetInfoStr(itemJsonData[itemJsonData.Count - 1]["upload_Time"]),
                            Tool.resetInfoStr(time_com),
                            zhongliang.Replace("'", "''"),
                            Tool.resetInfoStr(send_time_to_now),
                            Tool.resetInfoStr(new_time_to_now),
                            Tool.resetInfoStr(orderNumberStr)
                    );
                // Added under the list lock, because runYuanTongSql may be executing and clearing
                // the list at the same time.
                lock(YuanTongSqlList)
                {
                    YuanTongSqlList.Add(SqlStr);
                }
            }
        }
        /*计算出签名*/
        public string Encrypt(string str)
        {
            // Uppercase hex of MD5 over Encoding.Default bytes, always 32 characters. The
            // signature check depends on these exact bytes and letter case.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(str));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Executes every buffered statement and then empties the list, both inside one lock.
        /// </summary>
        public void runYuanTongSql()
        {
            lock(YuanTongSqlList)
            {
                SQLite.ExecuteSqlTran(YuanTongSqlList);
                YuanTongSqlList.Clear();
            }
        }
    }

    /// <summary>
    /// Queries one "number|phone" entry through a configured proxy with a signed JSON body, and
    /// buffers statements until runZhongTongSql.
    /// </summary>
    class ZhongTong
    {
        /// <summary>
        /// Static, unlike the instance fields. onceQuery reads only the first list element.
        /// </summary>
        public static int onceCount = 1;
        public List<string> ZhongTongSqlList = new List<string>();
        public string onceQuery(List<string> orderList)
        {
            var appKey = "YOUR_ZTO_APP_KEY";
            var appSec = "YOUR_ZTO_APP_SECRET";
            // The entry must contain '|'. For example, "A1|P" gives number A1 and phone P. Without
            // '|', the phone lookup throws IndexOutOfRangeException.
            string orderNumberStr = orderList[0].Split(new char[] { '|' })[0];
            string phone = orderList[0].Split(new char[] { '|' })[1];
            var json = "{\"billCode\":\"" + orderNumberStr + "\",\"mobilePhone\":\"" + phone + "\"}";
            // A new proxy, handler and HttpClient are created for each call and disposed when the
            // using block ends.
            WebProxy proxy = new WebProxy(Tool.getConfig("ZTO_PROXY"));
            // 创建一个 HttpClientHandler 并指定代理
            var httpClientHandler = new System.Net.Http.HttpClientHandler
            {
                Proxy = proxy,
                UseProxy = true
            };
            string result = "";
            using (var httpClient = new System.Net.Http.HttpClient(httpClientHandler))
            {
                using (var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json"))
                {
                    content.Headers.Add("x-appKey", appKey);
                    // The x-datadigest header signs exactly the json string placed in the body.
                    string sign = GetSign(json, appKey, appSec);
                    content.Headers.Add("x-datadigest", sign);
                    var response = httpClient.PostAsync(Tool.getConfig("ZTO_URL"), content).GetAwaiter().GetResult();
                    // A non-success status throws HttpRequestException. There is no "{}" sentinel
                    // or retry for this class.
                    response.EnsureSuccessStatusCode();
                    result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the Base64 of MD5 over the UTF-8 bytes of content followed by appSec. The result
        /// is always 24 characters.
        /// </summary>
        public static string GetSign(string content,string appKey,string appSec)
        {
            string textBefore = content + appSec;
            byte[] bytes = Encoding.UTF8.GetBytes(textBefore);
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                byte[] hash = md5.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }
        /*缓存一个字符串让中通批量操作*/
        public void onceSqlAdd(string jsonDataStr, string taskId, string orderNumberStrAndPhone)
        {
            /*读取一波时间*/
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Takes the number before '|', so the same "number|phone" string given to onceQuery
            // can be passed straight through.
            string orderNumberStr = orderNumberStrAndPhone.Split(new char[] { '|' })[0];
            string info = "";
            JObject obj = JObject.Parse(jsonDataStr);
            var rs = obj["result"] as JArray;
            // "as JArray" yields null when result is missing or is not an array, and that case
            // becomes a no-logistics row.
            if (rs == null)
            {
                lock (ZhongTongSqlList) ZhongTongSqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';");
                return;
            }
            if (rs.Count < 1)
            {
                lock (ZhongTongSqlList) ZhongTongSqlList.Add("UPDATE 'task_item_" + taskId + "' SET info_count = 0, query_time = '" + timeStr + "', info='无物流', state='1', type='无物流' WHERE order_number = '" + orderNumberStr.Replace("'", "''") + "';");
                return;
            }
            // Sorts ascending by scanDate whatever the response order is. After this, index 0 is
            // the earliest event and the last index the latest.
            IEnumerable<JToken> trackList = (from items in rs orderby items["scanDate"] select items);
            JArray orderArr = new JArray(trackList);
            string logisticsType = "";
            // Signed is detected from desc, but 代收 is detected from scanType, both taken from the
            // latest event.
            if (orderArr[orderArr.Count-1]["desc"].ToString().IndexOf("签收") != -1)
            {
                logisticsType = "已签收";
            }
            else if (orderArr[orderArr.Count - 1]["scanType"].ToString().IndexOf("代收") != -1)
            {
                logisticsType = "代收";
            }
            else
            {
                logisticsType = "运输中";
            }
            // Builds the log newest first. Each scanDate is formatted by
            // Tool.ConvertLongToDateTimeString.
            for (int i=orderArr.Count-1;i>-1;i--)
            {
                JObject d = orderArr[i] as JObject;
                info += Tool.ConvertLongToDateTimeString((long)d["scanDate"]) + " | " + d["desc"]?.ToString() + "\n\n";
            }
            if (info.IndexOf("退回") != -1)
            {
                logisticsType = "异常件";
            }
            //计算派件时间
            DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)orderArr[0]["scanDate"]).LocalDateTime;
            DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)orderArr[orderArr.Count-1]["scanDate"]).LocalDateTime;
            string time_com = Tool.time2hour((EndDate - StartDate).TotalHours.ToString());
            string send_time_to_now = Tool.time2hour((DateTime.Now - StartDate).TotalHours.ToString());
            string new_time_to_now = Tool.time2hour((DateTime.Now - EndDate).TotalHours.ToString());
            //执行物流入库，速度真的一言难尽，因此必须优化入库了
            //减少频繁插入的状况
            String SqlStr = string.Format(
                    @"UPDATE 'task_item_{0}' SET info_count = {1}, query_time = '{2}',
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
                            WHERE order_number = '{12}';",
                            taskId,
                            orderArr.Count,
                            timeStr,
                            Tool.resetInfoStr(info),
                            Tool.resetInfoStr(logisticsType),
                            Tool.resetInfoStr(Tool.ConvertLongToDateTimeString((long)orderArr[0]["scanDate"])),/*发货时间*/
                            Tool.resetInfoStr(Tool.ConvertLongToDateTimeString((long)orderArr[orderArr.Count - 1]["scanDate"])),
                            Tool.resetInfoStr(time_com),
                            Tool.resetInfoStr(orderArr[orderArr.Count - 1]["scanSite"]["prov"]),
                            Tool.resetInfoStr(orderArr[orderArr.Count - 1]["scanSite"]["city"]),
                            Tool.resetInfoStr(send_time_to_now),
                            Tool.resetInfoStr(new_time_to_now),
                            Tool.resetInfoStr(orderNumberStr)
                    );
            // The statement is added under the list lock so concurrent callers do not interleave
            // with runZhongTongSql.
            lock (ZhongTongSqlList) ZhongTongSqlList.Add(SqlStr);
        }
        /// <summary>
        /// Executes and clears the buffer inside one lock, so rows added during execution are
        /// neither lost nor run twice.
        /// </summary>
        public void runZhongTongSql()
        {
            lock(ZhongTongSqlList)
            {
                SQLite.ExecuteSqlTran(ZhongTongSqlList);
                ZhongTongSqlList.Clear();
            }
        }
    }
}
