/*
 * Runs MyKuaiDi end to end against the courier endpoints. Each test adds timed waybills to
 * WaybillStore. Run then inserts a task row into the local SQLite database with AddOrder's
 * statement, constructs MyKuaiDi on that row, polls the row's rate until it reads 100%, and
 * returns the rows of task_item_{id}. The checks cover status type, event count, newest-first
 * info, hour spans, place, weight and sign fields, per number and in the order the numbers were
 * given.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using SolvaRen.KuaiDi;
using SolvaRen.Stubs;
using SolvaRen.Util;
using Xunit;

namespace SolvaRen.Tests
{
    /// <summary>A task as AddOrder stores it, run by MyKuaiDi as MenuPage.queryTaskName starts it.</summary>
    [Collection("stub")]
    public class CourierTests
    {
        static string Ago(int hours) => DateTime.Now.AddHours(-hours).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Computed once for the class, so every test shares these times. The 50, 26 and 2 hour
        /// gaps give AssertItem's defaults: 50 − 2 = 48 hours from send to newest, 50 from send and
        /// 2 from newest. A trace starting at t26 gives 24 and 26 instead.
        /// </summary>
        static readonly string t50 = Ago(50), t26 = Ago(26), t2 = Ago(2);

        static string Number() => "T" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();

        static WaybillEvent E(string time, string scanType, string text, string province = "广东省", string city = "广州市") =>
            new WaybillEvent { time = time, scanType = scanType, text = text, province = province, city = city };

        static string Add(string courier, string phoneTail, params WaybillEvent[] events)
        {
            string number = Number();
            WaybillStore.Add(new Waybill { number = number, courier = courier, phoneTail = phoneTail, weight = "1.5", events = events.ToList() });
            return number;
        }

        /// <summary>Inserts the task with AddOrder's statement, starts MyKuaiDi, waits for 100%, returns the items.</summary>
        static DataTable Run(string company, string tag, int index, string phone, int count, bool isvip, params string[] numbers)
        {
            string orderStr = string.Concat(numbers.Select(n => n + "\n"));
            // The md5 of phone and timestamp marks this insert, so the newest row read back can be
            // checked to be this one.
            string note = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SQLite.ExecuteSql(string.Format(@"INSERT INTO 'task'('create_time', 'company_code', 'company', 'count',
                                     'rate', 'pay_info',
                                    'remark', 'mark','order_text','complete_time','phone_text',
                                    'company_index','pay_index','count','user_phone','is_vip')
                                    VALUES ('{0}','{1}', '{2}',
                                    {3}, '0%' , '作废',
                                    '{4}', '{5}','{6}','等待检查','{7}',
                                    {8},0,{9},'{10}',{11});",
                now, tag, company, numbers.Length, "", note, orderStr.ToUpper(), phone, index, numbers.Length, Common.userPhone, 0));
            DataRow row = SQLite.GetDataTable("SELECT * FROM task WHERE user_phone = '" + Common.userPhone + "' ORDER BY id DESC;").Rows[0];
            Assert.Equal(note, row["mark"]);

            // Constructing MyKuaiDi starts the run; the instance is not kept, and progress is read
            // from the task row.
            new MyKuaiDi(company, row, count, isvip);

            string id = row["id"].ToString();
            // Waits at most 150 × 200 ms, about 30 seconds, for rate to read 100%; the assert
            // below fails if it never does.
            for (int i = 0; i < 150 && !"100%".Equals(SQLite.GetSingle("SELECT rate FROM task WHERE id = " + id)); i++)
                Thread.Sleep(200);
            DataRow task = SQLite.GetDataTable("SELECT * FROM task WHERE id = " + id).Rows[0];
            Assert.Equal("100%", task["rate"]);
            Assert.Equal(isvip ? "普通查" : "高速查", task["is_quicken"]);
            Assert.True(DateTime.TryParse(task["complete_time"].ToString(), out _));
            return SQLite.GetDataTable("SELECT * FROM task_item_" + id + " ORDER BY id;");
        }

        static void AssertItem(DataRow r, string type, long count, string info, string timeCom = "48小时", string fromSend = "50小时", string fromNew = "2小时")
        {
            Assert.Equal("1", r["state"]);
            Assert.Equal(type, r["type"]);
            // count is a long because Equal compares two objects here, and a boxed number equals
            // only one of the same type.
            Assert.Equal(count, r["info_count"]);
            Assert.Equal(info, r["info"]);
            // An item with no trace has no time fields to check.
            if (count == 0) return;
            Assert.Equal(timeCom, r["time_com"]);
            Assert.Equal(fromSend, r["send_time_to_now"]);
            Assert.Equal(fromNew, r["new_time_to_now"]);
        }

        static void AssertSign(DataRow r, string time, string text)
        {
            // as string turns a DBNull cell into null, so AssertSign(row, null, null) checks an
            // unsigned item.
            Assert.Equal(time, r["qianshou_time"] as string);
            Assert.Equal(text, r["qianshou_info"] as string);
        }

        [Fact]
        public void ShenTongBatch()
        {
            string hit = Add("申通", "", E(t50, "收件", "【杭州市】已揽收", "浙江省", "杭州市"), E(t26, "到件", "【广州市】到达广州中心"),
                E(t2, "签收", "【广州市】已签收，签收人：O'Neil"));
            string miss = Number();
            DataTable items = Run("申通", "shentong", 4, "", ShenTong.onceCount, false, hit, miss);

            DataRow a = items.Rows[0];
            Assert.Equal(hit, a["order_number"]);
            // Info lists events newest first as "time | 【scan type】text", with a blank line after
            // each; the apostrophe in the signer's name is stored as a double quote.
            AssertItem(a, "已签收", 3, $"{t2} | 【签收】【广州市】已签收，签收人：O\"Neil\n\n{t26} | 【到件】【广州市】到达广州中心\n\n{t50} | 【收件】【杭州市】已揽收\n\n");
            // Place comes from the newest event, which has the default province and city, not from
            // the first event's.
            Assert.Equal(new object[] { t50, t2, "1.5", "广东省", "广州市" }, new[] { a["send_time"], a["new_time"], a["zhongliang"], a["now_province"], a["now_city"] });
            AssertSign(a, t2, "【签收】【广州市】已签收，签收人：O\"Neil");
            AssertItem(items.Rows[1], "无物流", 0, "无物流");
            Assert.Equal(miss, items.Rows[1]["order_number"]);
        }

        [Fact]
        public void JiTuBatch()
        {
            // The courier reads 运输中 from the last scan; the 代收 rule then sorts it as 代收.
            string hit = Add("极兔", "", E(t50, "快件揽收", "【义乌市】已揽收", "浙江省", "金华市"), E(t26, "到件扫描", "【武汉市】到达武汉中心", "湖北省", "武汉市"),
                E(t2, "入库扫描", "【武汉市】已放入驿站代收", "湖北省", "武汉市"));
            string miss = Number();
            // The unknown number goes first, so the test shows that rows follow the order the
            // numbers were given.
            DataTable items = Run("极兔", "jitu", 5, "", JiTu.onceCount, false, miss, hit);

            AssertItem(items.Rows[0], "无物流", 0, "无物流");
            DataRow a = items.Rows[1];
            AssertItem(a, "代收", 3, $"{t2} | 【武汉市】已放入驿站代收\n\n{t26} | 【武汉市】到达武汉中心\n\n{t50} | 【义乌市】已揽收\n\n");
            Assert.Equal(new object[] { t50, t2, "湖北省", "武汉市" }, new[] { a["send_time"], a["new_time"], a["now_province"], a["now_city"] });
            // The sign fields take the 代收 event's time and text.
            AssertSign(a, t2, "【武汉市】已放入驿站代收");
        }

        [Fact]
        public void YuanTongTwoNumbers()
        {
            string signed = Add("圆通", "", E(t50, "收件", "【苏州市】已收件"), E(t2, "签收", "【南京市】快件已签收"));
            string moving = Add("圆通", "", E(t26, "收件", "【温州市】已收件"), E(t2, "发件", "【温州市】已发往西安"));
            // Passes a count of 1 where the other tests pass their class's onceCount; the Yto
            // endpoint reads a single Number.
            DataTable items = Run("圆通", "yuantong", 3, "", 1, false, signed, moving);

            // The Yto endpoint answers oldest first, yet info is still newest first, and has no
            // scan-type tag because the endpoint sends none.
            AssertItem(items.Rows[0], "已签收", 2, $"{t2} | 【南京市】快件已签收\n\n{t50} | 【苏州市】已收件\n\n");
            Assert.Equal(new object[] { t50, t2, "1.5" }, new[] { items.Rows[0]["send_time"], items.Rows[0]["new_time"], items.Rows[0]["zhongliang"] });
            AssertSign(items.Rows[0], t2, "【南京市】快件已签收");
            // The moving waybill starts at t26, giving 24 hours from send to newest and 26 from
            // send; its sign fields stay empty.
            AssertItem(items.Rows[1], "运输中", 2, $"{t2} | 【温州市】已发往西安\n\n{t26} | 【温州市】已收件\n\n", "24小时", "26小时");
            AssertSign(items.Rows[1], null, null);
        }

        [Fact]
        public void ZhongTongTwoNumbers()
        {
            string signed = Add("中通", "6789", E(t50, "收件", "【广州市】已揽收"), E(t26, "到件", "【长沙市】到达长沙中心", "湖南省", "长沙市"),
                E(t2, "签收", "【长沙市】已签收，签收人：前台", "湖南省", "长沙市"));
            string moving = Add("中通", "6789", E(t26, "收件", "【青岛市】已揽收", "山东省", "青岛市"), E(t2, "派件", "【青岛市】派件中", "山东省", "青岛市"));
            // The phone 6789 must end with each waybill's phoneTail for the Zto endpoint to return
            // it, and it is stored as phone_number.
            DataTable items = Run("中通", "zhongtong", 1, "6789", ZhongTong.onceCount, false, signed, moving);

            DataRow a = items.Rows[0];
            AssertItem(a, "已签收", 3, $"{t2} | 【长沙市】已签收，签收人：前台\n\n{t26} | 【长沙市】到达长沙中心\n\n{t50} | 【广州市】已揽收\n\n");
            Assert.Equal(new object[] { t50, t2, "湖南省", "长沙市", "6789" }, new[] { a["send_time"], a["new_time"], a["now_province"], a["now_city"], a["phone_number"] });
            AssertSign(a, t2, "【长沙市】已签收，签收人：前台");
            AssertItem(items.Rows[1], "运输中", 2, $"{t2} | 【青岛市】派件中\n\n{t26} | 【青岛市】已揽收\n\n", "24小时", "26小时");
        }

        [Fact]
        public void AliApiPath()
        {
            string hit = Add("顺丰", "8901", E(t50, "收件", "已收取快件", "广东省", "深圳市"), E(t2, "签收", "快件已签收", "北京市", "北京市"));
            string miss = Number();
            // A VIP run with index 0 takes the Ali path, whose endpoint ignores the courier and
            // matches the phone against phoneTail.
            DataTable items = Run("顺丰", "shunfeng", 0, "8901", 1, true, hit, miss);

            DataRow a = items.Rows[0];
            // That endpoint gives areaName as province,city, which prefixes each event text.
            AssertItem(a, "已签收", 2, $"{t2} | 北京市,北京市 快件已签收\n\n{t50} | 广东省,深圳市 已收取快件\n\n");
            // Times come back as Unix milliseconds, so they are compared as DateTime rather than
            // as text.
            Assert.Equal(DateTime.Parse(t50), DateTime.Parse(a["send_time"].ToString()));
            Assert.Equal(DateTime.Parse(t2), DateTime.Parse(a["new_time"].ToString()));
            Assert.Equal(new object[] { "顺丰", "北京市", "北京市" }, new[] { a["company"], a["now_province"], a["now_city"] });
            AssertSign(a, t2, "北京市,北京市 快件已签收");
            AssertItem(items.Rows[1], "无物流", 0, "无物流");
        }
    }
}
