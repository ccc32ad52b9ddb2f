// Stand-in for the cloud query service (ZHUZHUYUN_URL): welcome opens a session for the appid and
// outerid pair that the account server gave a user; create takes a batch of numbers and answers a
// task name; select answers the task's progress, which grows with the time since create; TaskList
// speeds a task up, deletes it or lists them; Export builds the task's .xlsx from the waybill store.
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace SolvaRen.Stubs
{
    public static class CloudApi
    {
        private class CloudTask
        {
            public string name, owner, kdgs, note;
            public List<(string number, string tail)> numbers;
            public DateTime created, done;
            public bool sped;

            public int Progress()
            {
                double part = (DateTime.Now - created).TotalMilliseconds / (done - created).TotalMilliseconds;
                return (int)Math.Min(100, Math.Max(0, part * 100));
            }
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, string> sessions = new Dictionary<string, string>(); // cookie -> phone
        private static readonly Dictionary<string, CloudTask> tasks = new Dictionary<string, CloudTask>();
        private static int taskCount;

        // Names for the courier codes the program sends, used for numbers the store does not hold.
        private static readonly Dictionary<string, string> couriers = new Dictionary<string, string>
        {
            ["shunfeng"] = "顺丰", ["zhongtong"] = "中通", ["fengwang"] = "丰网", ["shentong"] = "申通",
            ["yuantong"] = "圆通", ["jitu"] = "极兔", ["yunda"] = "韵达", ["ems"] = "EMS",
        };

        public static void Map(WebApplication app)
        {
            Form(app, "/mini/welcome", (phone, f, ctx) =>
            {
                string owner = AccountApi.CloudUser(ctx.Request.Query["appid"], ctx.Request.Query["outerid"]);
                if (owner == null) return Reply(0, "appid或outerid无效");
                string sid = Guid.NewGuid().ToString("N");
                sessions[sid] = owner;
                ctx.Response.Cookies.Append("CLOUDSESSION", sid, new CookieOptions { Path = "/", HttpOnly = true });
                return Reply(1, "欢迎使用");
            });
            Form(app, "/mini/create", (phone, f, ctx) =>
            {
                if (phone == null || AccountApi.CloudUser(f["appid"], f["outerid"]) != phone) return Reply(0, "会话已失效，请重新登录");
                if (string.IsNullOrEmpty(f["kdgs"])) return Reply(0, "请选择快递公司");
                var numbers = f["kddhs"].ToString().Split(',').Select(x => x.Trim()).Where(x => x != "")
                    .Select(x => { string[] p = x.Split("||"); return (p[0].Trim(), p.Length > 1 ? p[1].Trim() : null); }).ToList();
                if (numbers.Count == 0) return Reply(0, "单号不能为空");
                if (numbers.Count > 10000) return Reply(0, "单次最多提交1万条单号");
                DateTime now = DateTime.Now;
                CloudTask t = new CloudTask
                {
                    name = "T" + now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref taskCount),
                    owner = phone, kdgs = f["kdgs"], note = f["note"], numbers = numbers, created = now,
                    // about 2 seconds plus 1 ms a number, at most 10 seconds
                    done = now.AddMilliseconds(Math.Min(10000, 2000 + numbers.Count)),
                };
                tasks[t.name] = t;
                return Reply(1, t.name);
            });
            Form(app, "/mini/select", (phone, f, ctx) =>
            {
                if (f["act"] != "progress") return Reply(0, "未知操作");
                CloudTask t = Owned(phone, f["taskname"]);
                if (t == null) return Reply(0, "任务不存在");
                return Reply(1, new JObject { ["taskname"] = t.name, ["jindu"] = t.Progress(), ["dhsl"] = t.numbers.Count });
            });
            Form(app, "/TaskList.aspx", (phone, f, ctx) =>
            {
                if (phone == null) return Reply(0, "会话已失效，请重新登录");
                if (f["act"] == "select")
                {
                    int page = int.TryParse(f["pageno"], out int p) && p > 0 ? p : 1;
                    JArray list = new JArray(tasks.Values.Where(x => x.owner == phone).OrderByDescending(x => x.created)
                        .Skip((page - 1) * 20).Take(20).Select(x => new JObject
                        { ["taskname"] = x.name, ["note"] = x.note ?? "", ["dhsl"] = x.numbers.Count, ["jindu"] = x.Progress() }));
                    return Reply(1, new JObject { ["list"] = list });
                }
                CloudTask t = Owned(phone, f["taskname"]);
                if (t == null) return Reply(0, "任务不存在");
                if (f["act"] == "del")
                {
                    tasks.Remove(t.name);
                    return Reply(1, "删除成功");
                }
                if (f["act"] != "jiaji") return Reply(0, "未知操作");
                if (t.sped) return Reply(0, "该任务已加急，请勿重复加急");
                t.sped = true;
                DateTime now = DateTime.Now;
                if (t.done > now) t.done = now + (t.done - now) / 2; // the rest runs twice as fast
                return Reply(1, "加急成功");
            });
            app.MapGet("/Export.aspx", (HttpContext ctx) =>
            {
                CloudTask t;
                lock (gate) t = Owned(Session(ctx), ctx.Request.Query["taskname"]);
                if (t == null) return Results.NotFound("任务不存在");
                if (t.Progress() < 100) return Results.Conflict("任务未完成");
                return Results.File(Sheet(t), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", t.name + ".xlsx");
            });
        }

        // Columns as the program reads them: 0 number, 1 company, 2 send time, 3 latest time,
        // 4 latest minus send, 5 now minus send, 6 now minus latest ("x.x小时"), 7 record count,
        // 8 phone tail, 9 state, 10 query time, 11 the records, newest first ("time | text").
        private static byte[] Sheet(CloudTask t)
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("物流");
            Row(sheet, 0, "单号", "快递公司", "发件时间", "最新时间", "时效", "发件至今", "最新至今", "物流条数", "尾号", "状态", "查询时间", "物流信息");
            DateTime now = DateTime.Now;
            string queried = now.ToString("yyyy-MM-dd HH:mm:ss");
            couriers.TryGetValue(t.kdgs, out string company);
            for (int i = 0; i < t.numbers.Count; i++)
            {
                var (number, tail) = t.numbers[i];
                Waybill w = WaybillStore.Find(number);
                // A number the store lacks, with no records, or sent with another phone tail has no trace.
                if (w == null || w.events.Count == 0 || (tail != null && !string.IsNullOrEmpty(w.phoneTail) && tail != w.phoneTail))
                {
                    Row(sheet, i + 1, number, w?.courier ?? company ?? "未知", "暂无物流", "暂无物流", "", "", "", "0", tail ?? "", "无物流", queried, "暂无物流信息");
                    continue;
                }
                WaybillEvent first = w.events[0], last = w.events[w.events.Count - 1];
                DateTime sent = DateTime.Parse(first.time), latest = DateTime.Parse(last.time);
                string state = last.scanType.Contains("签收") ? "已签收" : last.scanType.Contains("代收") ? "代收"
                    : w.events.Any(e => e.text.Contains("退回")) ? "异常件" : "运输中";
                string records = string.Concat(Enumerable.Reverse(w.events).Select(e => e.time + " | " + e.text + "\n\n"));
                Row(sheet, i + 1, number, w.courier, first.time, last.time, Hours(latest - sent), Hours(now - sent), Hours(now - latest),
                    w.events.Count.ToString(), tail ?? w.phoneTail ?? "", state, queried, records);
            }
            using MemoryStream ms = new MemoryStream();
            book.Write(ms);
            return ms.ToArray();
        }

        private static void Row(ISheet sheet, int index, params string[] cells)
        {
            IRow row = sheet.CreateRow(index);
            for (int i = 0; i < cells.Length; i++) row.CreateCell(i).SetCellValue(cells[i]);
        }

        private static string Hours(TimeSpan span) => span.TotalHours.ToString("0.0") + "小时";

        private static string Session(HttpContext ctx)
        {
            string sid = ctx.Request.Cookies["CLOUDSESSION"];
            return sid != null && sessions.TryGetValue(sid, out string phone) ? phone : null;
        }

        private static CloudTask Owned(string phone, string name) =>
            phone != null && name != null && tasks.TryGetValue(name, out CloudTask t) && t.owner == phone ? t : null;

        // A form POST, handled under the lock with the phone of the caller's cloud session (or null).
        private static void Form(WebApplication app, string pattern, Func<string, IFormCollection, HttpContext, JObject> handler)
        {
            app.MapPost(pattern, async (HttpContext ctx) =>
            {
                IFormCollection form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
                JObject res;
                lock (gate) res = handler(Session(ctx), form, ctx);
                return Results.Content(res.ToString(), "application/json; charset=utf-8");
            });
        }

        private static JObject Reply(int code, JToken msg) => new JObject { ["code"] = code, ["msg"] = msg };
    }
}
