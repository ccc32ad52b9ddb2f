// Stand-in for the account server (API_URL, /api/...): sign in, register and reset a password with
// a texted code, user info with a daily quota, the cloud service's keys, plans and payment.
// Users and sessions live in memory; a session is a cookie. A texted code is printed on this
// console in place of a text message. It is a billing stand-in: vipPay only answers a code URL,
// nothing is ever paid, there are no paid orders, and no call makes a user a member.
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace SolvaRen.Stubs
{
    public static class AccountApi
    {
        /// <summary>How many numbers a 普通用户 may look up a day.</summary>
        public const int DailyQuota = 500;

        private class User
        {
            public string phone, password, createTime, appid, outerid;
            public int todayCount;
            public DateTime countDay = DateTime.Today;
        }

        private class Session
        {
            public string phone, token;               // signed-in user
            public string codePhone, code, codeFor;    // last texted code and what it is for
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private static readonly Dictionary<string, string> texted = new Dictionary<string, string>();
        private static int payCount;

        private static readonly JArray plans = new JArray(
            new JObject { ["id"] = 1, ["name"] = "月度会员", ["price"] = 30 },
            new JObject { ["id"] = 2, ["name"] = "季度会员", ["price"] = 80 },
            new JObject { ["id"] = 3, ["name"] = "超级会员", ["price"] = 298 });

        private static readonly Dictionary<string, string> config = new Dictionary<string, string>
        {
            ["登录界面左边内容"] = "快递批量查询：导入单号，后台逐条查询物流并归类。",
            ["登录界面右边内容"] = "本机替身服务：验证码打印在替身服务的控制台上。",
        };

        /// <summary>The last code texted to that phone (printed on the console), or null.</summary>
        public static string TextedCode(string phone)
        {
            lock (gate) return texted.TryGetValue(phone, out string c) ? c : null;
        }

        /// <summary>The phone of the user the account server gave this cloud key pair, or null.</summary>
        internal static string CloudUser(string appid, string outerid)
        {
            lock (gate)
                return users.Values.FirstOrDefault(u => u.appid == appid && u.outerid == outerid)?.phone;
        }

        public static void Map(WebApplication app, string aliState)
        {
            Route(app, "/api/login", (s, b) =>
            {
                User u = Known((string)b["phone"]);
                if (u == null) return Fail("该手机号未注册");
                if (u.password != (string)b["password"]) return Fail("密码错误");
                s.phone = u.phone;
                s.token = Guid.NewGuid().ToString("N");
                return Ok("登录成功", new JObject { ["token"] = s.token });
            });
            Route(app, "/api/loginOut", (s, b) =>
            {
                s.phone = s.token = null;
                return Ok("已退出", null);
            });
            Route(app, "/api/getUserInfo", (s, b) =>
            {
                User u = Signed(s);
                if (u == null || (b["token"] != null && (string)b["token"] != s.token)) return Fail("登录已失效，请重新登录");
                Spend(u, 0);
                return Ok("", new JObject
                {
                    ["phone"] = u.phone,
                    ["createTime"] = u.createTime,
                    ["todayCount"] = u.todayCount,
                    ["availableCount"] = DailyQuota - u.todayCount,
                    ["dayMaxCount"] = DailyQuota,
                    ["vipType"] = new JObject { ["name"] = "普通用户", ["useCuofen"] = false },
                    ["vipTime"] = "",
                });
            });
            Route(app, "/api/sendPhoneCodeRegister", (s, b) => Text(s, (string)b["phone"], "register"));
            Route(app, "/api/sendPhoneCodeForget", (s, b) => Text(s, (string)b["phone"], "forget"));
            Route(app, "/api/register", (s, b) => UseCode(s, b, "register"));
            Route(app, "/api/forget", (s, b) => UseCode(s, b, "forget"));
            Route(app, "/api/getConfigVal/{key}", (s, b) =>
                config.TryGetValue((string)b["key"], out string v) ? Ok("", new JObject { ["remark"] = v }) : Fail("配置项不存在"));
            Route(app, "/api/geAliAPIState", (s, b) => Ok("", new JObject { ["state"] = aliState }));
            Route(app, "/api/getZhuZhuYunKey", (s, b) =>
            {
                User u = Signed(s);
                if (u == null) return Fail("请先登录");
                return Ok("", new JObject { ["appid"] = u.appid, ["outerid"] = u.outerid });
            });
            Route(app, "/api/getVipMenu", (s, b) => Signed(s) == null ? Fail("请先登录") : Ok("", plans));
            Route(app, "/api/getVipOrder", (s, b) => Signed(s) == null ? Fail("请先登录") : Ok("", new JArray()));
            Route(app, "/api/vipPay/{type}/{vipId}/{price}", (s, b) =>
            {
                if (Signed(s) == null) return Fail("请先登录");
                string type = (string)b["type"], vipId = (string)b["vipId"];
                if (type != "微信" && type != "支付宝") return Fail("不支持的支付方式");
                if (vipId == "0")
                {
                    if (!double.TryParse((string)b["price"], out double price) || price <= 0) return Fail("请输入正确的充值金额");
                }
                else if (!plans.Any(p => p["id"].ToString() == vipId)) return Fail("套餐不存在");
                // Nothing is recorded and nothing will ever be paid.
                string orderId = "STUB" + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref payCount);
                return Ok("请扫码支付", new JObject { ["codeUrl"] = b["host"] + "/stand-in/unpaid/" + orderId, ["orderId"] = orderId });
            });
            Route(app, "/api/pushSearchOrderLog", (s, b) =>
            {
                User u = Signed(s);
                if (u == null) return Fail("请先登录");
                int num = b["order_num"]?.Type == JTokenType.Integer ? (int)b["order_num"] : 0;
                if (num <= 0) return Fail("查询数量不正确");
                if (!Spend(u, num)) return Fail($"今日剩余可查{DailyQuota - u.todayCount}条，不足本次的{num}条，请明天再查或开通会员");
                return Ok("提交成功", null);
            });
        }

        // Every route is a POST whose JSON body (and route values) arrive as one object, run under
        // the lock with the caller's session (made, and its cookie set, on first use).
        private static void Route(WebApplication app, string pattern, Func<Session, JObject, JObject> handler)
        {
            app.MapPost(pattern, async (HttpContext ctx) =>
            {
                string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                foreach (var rv in ctx.Request.RouteValues) body[rv.Key] = rv.Value?.ToString();
                body["host"] = ctx.Request.Scheme + "://" + ctx.Request.Host;
                JObject res;
                lock (gate)
                {
                    string sid = ctx.Request.Cookies["SESSION"];
                    if (sid == null || !sessions.ContainsKey(sid))
                    {
                        sid = Guid.NewGuid().ToString("N");
                        sessions[sid] = new Session();
                        ctx.Response.Cookies.Append("SESSION", sid, new CookieOptions { Path = "/", HttpOnly = true });
                    }
                    res = handler(sessions[sid], body);
                }
                return Results.Content(res.ToString(), "application/json; charset=utf-8");
            });
        }

        private static JObject Text(Session s, string phone, string purpose)
        {
            if (phone == null || !Regex.IsMatch(phone, @"^1\d{10}$")) return Fail("手机号格式不正确");
            bool known = users.ContainsKey(phone);
            if (purpose == "register" && known) return Fail("该手机号已注册");
            if (purpose == "forget" && !known) return Fail("该手机号未注册");
            s.codePhone = phone;
            s.code = Random.Shared.Next(100000, 1000000).ToString();
            s.codeFor = purpose;
            texted[phone] = s.code;
            Console.WriteLine($"[stand-in text message] to {phone}: 您的验证码是 {s.code}");
            return Ok("验证码已发送", null);
        }

        // register and forget carry no phone: it is the one this session asked a code for.
        private static JObject UseCode(Session s, JObject b, string purpose)
        {
            if (s.code == null || s.codeFor != purpose) return Fail("请先获取验证码");
            if ((string)b["code"] != s.code) return Fail("验证码错误");
            string password = (string)b["password"] ?? "";
            if (password.Length < 6) return Fail("密码不能少于6位");
            if (purpose == "register")
            {
                if (users.ContainsKey(s.codePhone)) return Fail("该手机号已注册");
                users[s.codePhone] = new User
                {
                    phone = s.codePhone,
                    password = password,
                    createTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    appid = "app" + Guid.NewGuid().ToString("N").Substring(0, 12),
                    outerid = Guid.NewGuid().ToString("N"),
                };
            }
            else users[s.codePhone].password = password;
            s.code = s.codeFor = null;
            return Ok(purpose == "register" ? "注册成功" : "密码重置成功", null);
        }

        private static User Known(string phone) => phone != null && users.TryGetValue(phone, out User u) ? u : null;

        private static User Signed(Session s) => Known(s.phone);

        // Spends num of today's quota; a new day starts from zero. Refuses past the quota.
        private static bool Spend(User u, int num)
        {
            if (u.countDay != DateTime.Today) { u.countDay = DateTime.Today; u.todayCount = 0; }
            if (u.todayCount + num > DailyQuota) return false;
            u.todayCount += num;
            return true;
        }

        private static JObject Ok(string message, JToken data) =>
            new JObject { ["success"] = true, ["message"] = message, ["code"] = 200, ["data"] = data };

        private static JObject Fail(string message) =>
            new JObject { ["success"] = false, ["message"] = message, ["code"] = 400, ["data"] = null };
    }
}
