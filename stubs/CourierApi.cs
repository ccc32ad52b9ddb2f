// Stand-in for the couriers' tracking APIs that MyKuaiDi calls (not the real services): 申通 (STO_URL),
// 极兔 (JT_URL), 圆通 (YTO_URL), 中通 (ZTO_URL, reached through ZTO_PROXY) and the Aliyun express query
// (ALI_URL). Each checks the signature or key the program sends, with the program's placeholder keys,
// and answers from WaybillStore in the shape the program's onceSqlAdd reads.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvaRen.Stubs
{
    public static class CourierApi
    {
        const string StoSecret = "YOUR_STO_SECRET_KEY", JtAccount = "YOUR_JT_API_ACCOUNT", JtKey = "YOUR_JT_PRIVATE_KEY";
        const string YtoUser = "YOUR_YTO_USER_ID", YtoKey = "YOUR_YTO_APP_KEY", YtoSecret = "YOUR_YTO_SECRET";
        const string ZtoKey = "YOUR_ZTO_APP_KEY", ZtoSecret = "YOUR_ZTO_APP_SECRET", AliCode = "APPCODE YOUR_ALIYUN_APPCODE";

        public static void Map(WebApplication app)
        {
            app.MapPost("/gateway/link.do", Sto);
            app.MapPost("/webopenplatformapi/api/logistics/trace", JiTu);
            app.MapPost("/service/waybill_query/v1/{userId}", Yto);
            app.MapPost("/zto.merchant.waybill.track.query", Zto);
            app.MapPost("/express/query-v2", Ali);
        }

        // MD5 of the UTF-8 text, as base64.
        static string Md5Base64(string s) => Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        static IResult Json(object o, int status = 200) =>
            Results.Content(JsonConvert.SerializeObject(o), "application/json; charset=utf-8", Encoding.UTF8, status);

        // The waybill of that number if this courier carries it (courier null: any), else null.
        static Waybill Lookup(string number, string courier, string phone = null)
        {
            Waybill w = WaybillStore.Find(number ?? "");
            if (w == null || (courier != null && w.courier != courier)) return null;
            if (phone != null && !string.IsNullOrEmpty(w.phoneTail) && !phone.Trim().EndsWith(w.phoneTail)) return null;
            return w;
        }

        static long Millis(string time) =>
            new DateTimeOffset(DateTime.ParseExact(time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)).ToUnixTimeMilliseconds();

        // 申通: form with content {"waybillNoList":[...]} and data_digest; data keyed by number, newest first.
        static async Task<IResult> Sto(HttpRequest req)
        {
            IFormCollection f = await req.ReadFormAsync();
            string content = f["content"];
            if (content == null || f["data_digest"] != Md5Base64(content + StoSecret) || f["api_name"] != "STO_TRACE_QUERY_COMMON")
                return Json(new { success = false, errorCode = "S01", errorMsg = "签名校验失败", data = (object)null });
            JObject data = new JObject();
            foreach (JToken n in JObject.Parse(content)["waybillNoList"])
            {
                Waybill w = Lookup(n.ToString(), "申通");
                IEnumerable<WaybillEvent> evs = w == null ? Enumerable.Empty<WaybillEvent>() : Enumerable.Reverse(w.events);
                data[n.ToString()] = new JArray(evs.Select(e => new JObject {
                    ["waybillNo"] = w.number, ["opTime"] = e.time, ["scanType"] = e.scanType, ["memo"] = e.text,
                    ["opOrgProvinceName"] = e.province, ["opOrgCityName"] = e.city, ["weight"] = w.weight }));
            }
            return Json(new { success = true, data });
        }

        // 极兔: form bizContent {"billCodes":"A,B"}, headers apiAccount/digest; data in the order asked, details newest first.
        static async Task<IResult> JiTu(HttpRequest req)
        {
            IFormCollection f = await req.ReadFormAsync();
            string biz = f["bizContent"];
            if (biz == null || req.Headers["apiAccount"] != JtAccount || req.Headers["digest"] != Md5Base64(biz + JtKey))
                return Json(new { code = 145003050, msg = "签名失败", data = (object)null });
            JArray data = new JArray();
            foreach (string n in JObject.Parse(biz)["billCodes"].ToString().Split(','))
            {
                Waybill w = Lookup(n, "极兔");
                IEnumerable<WaybillEvent> evs = w == null ? Enumerable.Empty<WaybillEvent>() : Enumerable.Reverse(w.events);
                data.Add(new JObject { ["billCode"] = n, ["details"] = new JArray(evs.Select(e => new JObject {
                    ["scanTime"] = e.time, ["scanType"] = e.scanType, ["desc"] = e.text,
                    ["scanNetworkProvince"] = e.province, ["scanNetworkCity"] = e.city })) });
            }
            return Json(new { code = 1, msg = "success", data });
        }

        // 圆通: form with sign (MD5 upper hex of secret + sorted params) and param {"Number":"X"};
        // a JSON array oldest first, or an object when there is no trace.
        static async Task<IResult> Yto(HttpRequest req, string userId)
        {
            IFormCollection f = await req.ReadFormAsync();
            string signed = YtoSecret + "app_key" + f["app_key"] + "format" + f["format"] + "method" + f["method"]
                + "timestamp" + f["timestamp"] + "user_id" + f["user_id"] + "v" + f["v"];
            string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
            if (userId != YtoUser || f["user_id"] != YtoUser || f["app_key"] != YtoKey || f["sign"] != sign)
                return Json(new { success = false, code = "1002", message = "签名错误" });
            Waybill w = Lookup(JObject.Parse(f["param"].ToString())["Number"]?.ToString(), "圆通");
            if (w == null || w.events.Count == 0)
                return Json(new { success = false, code = "1001", message = "查询无结果" });
            return Json(w.events.Select(e => new { waybill_No = w.number, upload_Time = e.time, processInfo = e.text, weight = w.weight }));
        }

        // 中通: JSON {"billCode","mobilePhone"}, headers x-appKey/x-datadigest; result with scanDate in ms.
        static async Task<IResult> Zto(HttpRequest req)
        {
            string body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
            if (req.Headers["x-appKey"] != ZtoKey || req.Headers["x-datadigest"] != Md5Base64(body + ZtoSecret))
                return Json(new { status = false, statusCode = "S211", message = "签名校验失败" });
            JObject q = JObject.Parse(body);
            Waybill w = Lookup(q["billCode"]?.ToString(), "中通", q["mobilePhone"]?.ToString() ?? "");
            var result = (w?.events ?? new List<WaybillEvent>()).Select(e => new {
                billCode = w.number, scanDate = Millis(e.time), scanType = e.scanType, desc = e.text,
                scanSite = new { prov = e.province, city = e.city } });
            return Json(new { status = true, statusCode = "0", result });
        }

        // Aliyun express query: form mobile&number, header Authorization "APPCODE ..."; details oldest first.
        static async Task<IResult> Ali(HttpRequest req)
        {
            if (req.Headers.Authorization != AliCode)
                return Json(new { code = 401, msg = "Invalid AppCode" }, 401);
            IFormCollection f = await req.ReadFormAsync();
            Waybill w = Lookup(f["number"], null, f["mobile"].ToString());
            if (w == null || w.events.Count == 0)
                return Json(new { code = 205, msg = "查无信息" });
            string last = w.events[^1].scanType ?? "";
            string status = last.Contains("签收") ? "已签收" : last.Contains("代收") ? "代收点代收" : last.Contains("派件") ? "派件中" : "运输中";
            return Json(new { code = 200, msg = "成功", data = new {
                number = w.number, expressCompanyName = w.courier, logisticsStatusDesc = status,
                logisticsTraceDetails = w.events.Select(e => new { time = Millis(e.time), areaName = e.province + "," + e.city, desc = e.text }) } });
        }
    }
}
