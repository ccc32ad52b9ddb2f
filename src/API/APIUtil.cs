/*
 * Wraps a remote JSON service for account, membership and payment features. Every public call
 * builds an optional JSON body, appends a route to the configured base address and goes through
 * JsonUrl. Each call passes the one shared cookie container from getCookie, so session cookies set
 * by login carry over to later calls. Failures of any kind come back as a JObject with success
 * false rather than as exceptions. Several callers read success to decide whether to store reply
 * fields into Common or into the static userInfo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using SolvaRen.Util;

namespace SolvaRen.API
{
    class APIUtil
    {
        /// <summary>
        /// Shared by all requests. Null means no session yet, and getCookie creates the container
        /// on first use.
        /// </summary>
        public static CookieContainer cookie = null;
        /// <summary>
        /// Read once from configuration when the class is first used. Every route is appended to
        /// it, so "/login" gives comUrl + "/login".
        /// </summary>
        public static String comUrl = Tool.getConfig("API_URL");

        public static JObject userInfo;
        /// <summary>
        /// Must be set before getUserInfo, which sends it in the request body.
        /// </summary>
        public static String token;
        public static JObject pushSearchOrderLog(int num, string company, string content, string flagNum)
        {
            JObject jsonData = new JObject();
            jsonData.Add("order_num", num);
            jsonData.Add("company", company);
            jsonData.Add("note", content);
            jsonData.Add("flagNum", flagNum);
            return JsonUrl(comUrl + "/pushSearchOrderLog", "POST", jsonData, getCookie());
        }
        public static JObject register(string code,string phone,string password)
        {
            JObject jsonData = new JObject();
            jsonData.Add("password", password);
            jsonData.Add("code", code);
            return JsonUrl(comUrl + "/register", "POST", jsonData, getCookie());
        }
        public static JObject forget(string code, string phone, string password)
        {
            JObject jsonData = new JObject();
            jsonData.Add("password", password);
            jsonData.Add("code", code);
            return JsonUrl(comUrl + "/forget", "POST", jsonData, getCookie());
        }
        public static JObject registerPhoneCode(string phone)
        {
            JObject jsonData = new JObject();
            jsonData.Add("phone", phone);
            return JsonUrl(comUrl + "/sendPhoneCodeRegister", "POST", jsonData, getCookie());
        }
        public static JObject forgetPhoneCode(string phone)
        {
            JObject jsonData = new JObject();
            jsonData.Add("phone", phone);
            return JsonUrl(comUrl + "/sendPhoneCodeForget", "POST", jsonData, getCookie());
        }
        public static  void loginOut()
        {
             JsonUrl(comUrl + "/loginOut", "POST", null, getCookie());
        }
        /// <summary>
        /// On success, stores the reply's data object in userInfo and its phone value in
        /// Common.userPhone, then returns true. On failure, shows the server message, clears the
        /// login state and the session, and returns false.
        /// </summary>
        public static bool getUserInfo()
        {
            JObject jsonData = new JObject();
            jsonData.Add("token", token);
            JObject res = JsonUrl(comUrl + "/getUserInfo", "POST", jsonData, getCookie());
             bool success = true;
            if (!(bool)res["success"])
            {
                MessageBox.Show(res["message"].ToString(), "提示");
                success = false;
            }
            else
            {
                userInfo = (JObject)res["data"];
                Common.userPhone = userInfo["phone"].ToString();
            }
            if (!success)
            {
                Common.login = false;
                Common.needUpdateRate = false;
                // The logout request is sent before the container is dropped so that it still
                // carries the session cookies. Afterwards getCookie starts a fresh, empty
                // container.
                APIUtil.loginOut();
                cookie = null;
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Returns data.state, or an empty string whenever the call fails, including the synthetic
        /// error object from JsonUrl.
        /// </summary>
        public static string AliState()
        {
            JObject res = JsonUrl(comUrl + "/geAliAPIState", "POST", null, getCookie());
            if (!(bool)res["success"])
            {
                return "";
            }
            else
            {
               return (string)res["data"]["state"];
            }
        }
        public static JObject getVipMenu()
        {
            return JsonUrl(comUrl + "/getVipMenu", "POST", null, getCookie());
        }
        /// <summary>
        /// The key travels in the path, so key "x" posts to comUrl + "/getConfigVal/x". Returns an
        /// empty string on failure.
        /// </summary>
        public static string getConfigKeyRemark(string key)
        {
            JObject res = JsonUrl(comUrl + "/getConfigVal/"+key, "POST", null, getCookie());
            if (!(bool)res["success"])
            {
                return "";
            }
            else
            {
                return (string)res["data"]["remark"];
            }
        }
        public static JObject getVipOrder()
        {
            return JsonUrl(comUrl + "/getVipOrder", "POST", null, getCookie());
        }
        /// <summary>
        /// On success, copies data.appid and data.outerid into Common. On failure, leaves them
        /// untouched and returns false.
        /// </summary>
        public static bool getZhuZhuYunKey()
        {
            JObject res = JsonUrl(comUrl + "/getZhuZhuYunKey", "POST", null, getCookie());
            if (!(bool)res["success"])
            {
                return false;
            }
            else
            {
                Common.ZHUZHUYUN_APPID = (string)res["data"]["appid"];
                Common.ZHUZHUYUN_OUTERID = (string)res["data"]["outerid"];
                return true;
            }
        }
        /// <summary>
        /// Parameters travel in the path, not the body: type "a", vipId "3" and price "9.90" post
        /// to comUrl + "/vipPay/a/3/9.90".
        /// </summary>
        public static JObject vipPay(string type, string vipId, string price)
        {
            return JsonUrl(comUrl + "/vipPay/"+type+"/"+vipId+"/"+price, "POST", null, getCookie());
        }

        public static JObject login(string phone, string password)
        {
            JObject jsonData = new JObject();
            jsonData.Add("phone", phone);
            jsonData.Add("password", password);
            return JsonUrl(comUrl + "/login", "POST", jsonData, getCookie());
        }
        /// <summary>
        /// Creates the single container lazily, so every call made after login shares its cookies.
        /// </summary>
        public static CookieContainer getCookie()
        {
            if (cookie == null)
            {
                cookie = new CookieContainer();
            }
            return cookie;
        }
        /// <summary>
        /// Sends the request and parses the reply text as a JObject. A null jsonData sends no body,
        /// and a null container sends no cookies.
        /// </summary>
        public static JObject JsonUrl(string url, string type, JObject jsonData, CookieContainer cookie)
        {
            string result = "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Method = type;
            if (cookie != null)
                request.CookieContainer = cookie;
            // The timeout is in milliseconds, so requests give up after 10 seconds.
            request.Timeout = 10000;
            request.ContentType = "application/json";
            try
            {
                if (jsonData!=null)
                {
                    // ContentLength must be the UTF-8 byte count, not the character count. A
                    // two-character Chinese value adds six bytes, not two.
                    byte[] payload = Encoding.UTF8.GetBytes(jsonData.ToString());
                    request.ContentLength = payload.Length;
                    using (Stream writer = request.GetRequestStream())
                    {
                        writer.Write(payload, 0, payload.Length);
                        writer.Close();
                    }
                }
                // GetResponse throws a WebException for error status codes, so those responses
                // also end in the catch block below.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream s = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }
                return JObject.Parse(result);
            }
            catch (Exception)
            {
                // Any failure becomes this object with success false and code 500, whether it
                // comes from the network, a timeout, an HTTP status or an unparsable body. Callers
                // can therefore always test success instead of catching exceptions.
                JObject errObj = new JObject();
                errObj.Add("success", false);
                errObj.Add("message", "服务器开小差了，请稍等再试吧！");
                errObj.Add("code", 500);
                return errObj;
            }
           
        }
    }
}
