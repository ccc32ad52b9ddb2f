/*
 * Drives the cloud query service through HttpUtil with the posts MenuPage makes. A signed-in user
 * opens a cloud session, then creates a task for one known and one unknown waybill. The task is
 * expedited, polled to 100, its exported workbook is read, and it is deleted. Every post carries
 * the CookieContainer that holds the session opened by welcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using SolvaRen.API;
using SolvaRen.Stubs;
using SolvaRen.Util;
using Xunit;

namespace SolvaRen.Tests
{
    /// <summary>The cloud query service through HttpUtil, with the calls and fields MenuPage uses.</summary>
    [Collection("stub")]
    public class CloudTests
    {
        private static string Cloud => Tool.getConfig("ZHUZHUYUN_URL");

        /// <summary>
        /// kv holds alternating keys and values, and a trailing key without a value is dropped:
        /// ("a","1","b") posts only a=1.
        /// </summary>
        private static JObject Post(string path, CookieContainer cookie, params string[] kv)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2) form[kv[i]] = kv[i + 1];
            return JObject.Parse(HttpUtil.Post(Cloud + path, form, cookie));
        }

        /// <summary>A new user signed in as LoginPage.loginTask does: keys, then welcome in a new cloud session.</summary>
        private static void SignedInUser()
        {
            AccountTests.SignIn(AccountTests.NewUser("secret1"), "secret1");
            Assert.True(APIUtil.getZhuZhuYunKey());
            // A fresh container gives welcome a new cloud session that the later posts reuse; code
            // 1 means welcome was accepted.
            Common.cookie = new CookieContainer();
            JObject hi = Post("/mini/welcome/?appid=" + Common.ZHUZHUYUN_APPID + "&outerid=" + Common.ZHUZHUYUN_OUTERID, Common.cookie);
            Assert.Equal(1, (int)hi["code"]);
        }

        private static JObject Progress(string task, CookieContainer cookie) =>
            Post("/mini/select/", cookie, "act", "progress", "appid", Common.ZHUZHUYUN_APPID, "outerid", Common.ZHUZHUYUN_OUTERID, "pageno", "1", "taskname", task);

        /// <summary>Polls progress until 100 (it must never go back), then reads the task's export.</summary>
        private static ISheet RunToExport(string task, CookieContainer cookie)
        {
            // Fails if progress ever drops below an earlier reading, or if it has not reached
            // exactly 100 within 20 seconds of polling every 300 ms.
            int last = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                string jindu = Progress(task, cookie)["msg"]["jindu"].ToString();
                Assert.True(int.Parse(jindu) >= last);
                last = int.Parse(jindu);
                if (jindu.Equals("100")) break;
                Assert.True(clock.Elapsed.TotalSeconds < 20, "task never reached 100");
                Thread.Sleep(300);
            }
            // The export is saved to a temp file named after the task, and NPOI reads its first
            // sheet.
            string file = HttpUtil.HttpDownloadTempFile("cloud-" + task + ".xlsx", Cloud + "/Export.aspx?taskname=" + task + "&tabi=0&com=shentong&his=no&sort=", cookie);
            return WorkbookFactory.Create(file).GetSheetAt(0);
        }

        private static string AddWaybill(string courier)
        {
            string number = "T" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            // Sent 50 hours ago with scans at +20 and +30 hours, the last scan is 20 hours old.
            // That gives send-to-sign 30 hours, send-to-now 50 and newest-to-now 20, the values
            // expected in export columns 4 to 6.
            DateTime sent = DateTime.Now.AddHours(-50);
            WaybillStore.Add(new Waybill
            {
                number = number, courier = courier,
                events =
                {
                    new WaybillEvent { time = sent.ToString("yyyy-MM-dd HH:mm:ss"), scanType = "收件", text = "快件已揽收" },
                    new WaybillEvent { time = sent.AddHours(20).ToString("yyyy-MM-dd HH:mm:ss"), scanType = "到件", text = "快件到达杭州中转场" },
                    new WaybillEvent { time = sent.AddHours(30).ToString("yyyy-MM-dd HH:mm:ss"), scanType = "签收", text = "快件已签收，签收人：本人" },
                },
            });
            return number;
        }

        [Fact]
        public void TaskRunsFromCreateToExportAndDelete()
        {
            SignedInUser();
            CookieContainer cookie = Common.cookie;
            // The unknown number is never added to WaybillStore, so it has no trace.
            string known = AddWaybill("申通"), unknown = "NOSUCH" + Random.Shared.Next(100000, 999999);
            JObject created = Post("/mini/create/", cookie, "appid", Common.ZHUZHUYUN_APPID, "outerid", Common.ZHUZHUYUN_OUTERID,
                "zffs", "jinbi", "isBackTaskName", "yes", "kdgs", "shentong", "kddhs", known + "," + unknown + ",");
            Assert.Equal(1, (int)created["code"]);
            // With isBackTaskName set to yes, msg carries the task name that every later call
            // uses.
            string task = created["msg"].ToString();

            Assert.NotEqual("100", Progress(task, cookie)["msg"]["jindu"].ToString());
            // Expediting is accepted once; a second request for the same task is refused with a
            // repeat message.
            Assert.Equal(1, (int)Post("/TaskList.aspx", cookie, "act", "jiaji", "taskname", task)["code"]);
            Assert.Contains("重复加急", Post("/TaskList.aspx", cookie, "act", "jiaji", "taskname", task)["msg"].ToString());

            ISheet sheet = RunToExport(task, cookie);
            // LastRowNum is zero-based, so 2 means a header row plus one row per number, in the
            // order the numbers were sent.
            Assert.Equal(2, sheet.LastRowNum);
            IRow row = sheet.GetRow(1);
            Assert.Equal(known, row.GetCell(0).ToString());
            Assert.Equal("申通", row.GetCell(1).ToString());
            Assert.Equal("30小时", Tool.time2hour(row.GetCell(4).ToString()));
            Assert.Equal("50小时", Tool.time2hour(row.GetCell(5).ToString()));
            Assert.Equal("20小时", Tool.time2hour(row.GetCell(6).ToString()));
            // Column 7 counts trace events: 3 for the known waybill, 0 for the unknown one below.
            Assert.Equal(3, int.Parse(row.GetCell(7).ToString()));
            Assert.Equal("已签收", row.GetCell(9).ToString());
            Assert.True(DateTime.TryParse(row.GetCell(10).ToString(), out _));
            Assert.Contains("签收人：本人", row.GetCell(11).ToString());
            IRow none = sheet.GetRow(2);
            Assert.Equal(unknown, none.GetCell(0).ToString());
            Assert.Equal(0, int.Parse(none.GetCell(7).ToString()));
            Assert.Contains("无物流", none.GetCell(9).ToString());
            Assert.Contains("无物流", none.GetCell(11).ToString());

            Assert.Equal(1, (int)Post("/TaskList.aspx", cookie, "act", "del", "taskname", task)["code"]);
            // Once the task is deleted, progress for its name answers code 0.
            Assert.Equal(0, (int)Progress(task, cookie)["code"]);
        }
    }
}
