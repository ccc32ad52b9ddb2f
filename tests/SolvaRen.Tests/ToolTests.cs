/*
 * Exercises Tool's recategorisation of courier tracking rows, its Excel export, its hour
 * formatting and its list deduplication against the temporary database that StubFixture sets up.
 * Items builds a fresh task_item table per test and Rules inserts wuliu_config keywords, then
 * Tool.wuliuReSet rewrites the type and sign-in columns, which Read pulls back in insertion order
 * for AssertRow to check. Joining the "stub" collection makes the fixture assign SQLite.dbPath
 * before any helper touches the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SolvaRen.Util;
using Xunit;

namespace SolvaRen.Tests
{
    /// <summary>The rules in Tool that the courier queries and the export rest on.</summary>
    [Collection("stub")]
    public class ToolTests
    {
        /// <summary>
        /// The starting id comes from the tick count, for example a TickCount ending in 437 gives
        /// 943700, and each Items call takes the next value.
        /// </summary>
        static int next = 900000 + Environment.TickCount % 1000 * 100;

        /// <summary>A task_item table with one row per (info, type); returns its task id.</summary>
        static string Items(params (string info, string type)[] rows)
        {
            string id = (next++).ToString();
            SQLite.createSQLTable(id);
            // All rows go in one transaction with order numbers N0, N1 and so on by position and
            // state '1'. Values are spliced into the SQL as they are, so test data must not
            // contain single quotes.
            SQLite.ExecuteSqlTran(rows.Select((r, i) => string.Format(
                "INSERT INTO task_item_{0}(order_number, state, info, type) VALUES ('N{1}', '1', '{2}', '{3}');", id, i, r.info, r.type)).ToList());
            return id;
        }

        /// <summary>
        /// Writes the three category rows for one company in the order 异常件, 已签收, 代收, each holding
        /// the keyword text exactly as passed.
        /// </summary>
        static void Rules(string company, string yichang, string qianshou, string daishou)
        {
            foreach (var (name, content) in new[] { ("异常件", yichang), ("已签收", qianshou), ("代收", daishou) })
                SQLite.ExecuteSql($"INSERT INTO wuliu_config(company, name, content) VALUES ('{company}', '{name}', '{content}');");
        }

        /// <summary>
        /// Ordering by id keeps row indexes equal to the argument positions given to Items.
        /// </summary>
        static DataTable Read(string id) => SQLite.GetDataTable("SELECT type, qianshou_time, qianshou_info FROM task_item_" + id + " ORDER BY id;");

        static void AssertRow(DataRow r, string type, string signTime = null, string signText = null)
        {
            Assert.Equal(type, r["type"]);
            // The cast with as turns DBNull into null, so the default null arguments assert that
            // the sign-in columns stayed empty.
            Assert.Equal(signTime, r["qianshou_time"] as string);
            Assert.Equal(signText, r["qianshou_info"] as string);
        }

        [Fact]
        public void WuliuReSetCategoryOrderAndSignRecord()
        {
            // The keyword lists use both \n and \r\n as separators, and the second list has XXX
            // between two fixed parts.
            Rules("规则甲", "退回\n拒收", "已签收\r\n到达XXX签字", "驿站");
            string id = Items(
                ("2026-03-03 10:00:00 | 已签收\n\n2026-03-02 10:00:00 | 快件退回中\n\n", "已签收"),
                ("2026-03-03 10:00:00 | 放入驿站\n\n2026-03-02 10:00:00 | 已签收\n\n", "运输中"),
                ("2026-03-04 09:00:00 | 到达北京 前台签字\n\n", "运输中"),
                ("2026-03-05 08:00:00 | 已放入驿站\n\n2026-03-01 08:00:00 | 已揽收\n\n", "运输中"),
                ("2026-03-05 08:00:00 | 运输途中\n\n", "已签收"),
                ("无物流", "无物流"));
            Tool.wuliuReSet("规则甲", id);
            DataTable t = Read(id);
            // The expectations fix the precedence. An 异常件 keyword anywhere in the history wins
            // over a newer sign event (row 0). A signed event beats a newer 驿站 event and supplies
            // its own time and text (row 1). XXX matches the text between its ends (row 2). A 代收
            // match records its event (row 3). A row with no match falls back to 运输中 even if it
            // was preset as signed (row 4). A 无物流 row is left as it is (row 5).
            AssertRow(t.Rows[0], "异常件");
            AssertRow(t.Rows[1], "已签收", "2026-03-02 10:00:00", "已签收");
            AssertRow(t.Rows[2], "已签收", "2026-03-04 09:00:00", "到达北京 前台签字");
            AssertRow(t.Rows[3], "代收", "2026-03-05 08:00:00", "已放入驿站");
            AssertRow(t.Rows[4], "运输中");
            AssertRow(t.Rows[5], "无物流");
        }

        [Fact]
        public void WuliuReSetEmptyRule()
        {
            // Empty keyword text disables a category rather than matching every event.
            Rules("规则乙", "", "已签收", "");
            string id = Items(("2026-03-03 10:00:00 | 已签收\n\n", "运输中"), ("2026-03-03 10:00:00 | 快件退回\n\n", "异常件"),
                ("2026-03-03 10:00:00 | 驿站代收\n\n", "代收"));
            Tool.wuliuReSet("规则乙", id);
            DataTable t = Read(id);
            AssertRow(t.Rows[0], "已签收", "2026-03-03 10:00:00", "已签收");
            // The rows preset as 异常件 and 代收 match nothing under the empty rules, so they fall back
            // to 运输中 and record no sign-in.
            AssertRow(t.Rows[1], "运输中");
            AssertRow(t.Rows[2], "运输中");
        }

        [Fact]
        public void WuliuReSetDefaultsAndEmsKey()
        {
            string id = Items(("2026-03-03 10:00:00 | 驿站代收\n\n", "运输中"));
            // 规则丙 has no rules, so wuliuReSet inserts default rules for it and applies them in the
            // same call.
            Tool.wuliuReSet("规则丙", id);
            DataTable rules = SQLite.GetDataTable("SELECT name, content FROM wuliu_config WHERE company = '规则丙' ORDER BY id;");
            Assert.Equal(new[] { "异常件=退回", "代收=代收", "已签收=已签收" }, rules.Rows.Cast<DataRow>().Select(r => r["name"] + "=" + r["content"]));
            AssertRow(Read(id).Rows[0], "代收", "2026-03-03 10:00:00", "驿站代收");

            // EMS rules are stored under the bare name while the query passes a longer name
            // containing EMS. The counts below show that the EMS rows were used and that no
            // defaults were added for the longer name.
            Rules("EMS", "退回", "妥投", "代收");
            id = Items(("2026-03-03 11:00:00 | 已妥投\n\n", "运输中"), ("2026-03-03 11:00:00 | 已签收\n\n", "已签收"));
            Tool.wuliuReSet("EMS标准快递", id);
            AssertRow(Read(id).Rows[0], "已签收", "2026-03-03 11:00:00", "已妥投");
            // Under the EMS rules only 妥投 marks signing, so a history reading 已签收 resets the
            // preset signed type.
            AssertRow(Read(id).Rows[1], "运输中");
            Assert.Equal(0L, SQLite.GetSingle("SELECT count(id) FROM wuliu_config WHERE company = 'EMS标准快递';"));
            Assert.Equal(3L, SQLite.GetSingle("SELECT count(id) FROM wuliu_config WHERE company = 'EMS';"));
        }

        [Fact]
        public void CreateExcelWritesHeaderAndRowsAsText()
        {
            DataTable dt = new DataTable("明细");
            dt.Columns.Add("单号");
            dt.Columns.Add("次数", typeof(long));
            dt.Columns.Add("信息");
            dt.Rows.Add("YT1", 3L, "2026-03-03 | 已签收");
            dt.Rows.Add("YT2", DBNull.Value, DBNull.Value);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            // Filling the path with 100000 bytes that are not a workbook checks that CreateExcel
            // replaces an existing file completely.
            File.WriteAllText(path, new string('x', 100000));
            try
            {
                Tool.CreateExcel(dt, path);
                using (FileStream fs = File.OpenRead(path))
                {
                    ISheet sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                    Assert.Equal("明细", sheet.SheetName);
                    // LastRowNum is zero-based, so a header plus two data rows gives 2.
                    Assert.Equal(2, sheet.LastRowNum);
                    // Every cell must be string-typed, including the long column, whose 3 is
                    // written as text, and DBNull values, which become empty strings.
                    string[] Cells(int r) => Enumerable.Range(0, 3).Select(c => sheet.GetRow(r).GetCell(c)).Select(c => { Assert.Equal(CellType.String, c.CellType); return c.StringCellValue; }).ToArray();
                    Assert.Equal(new[] { "单号", "次数", "信息" }, Cells(0));
                    Assert.Equal(new[] { "YT1", "3", "2026-03-03 | 已签收" }, Cells(1));
                    Assert.Equal(new[] { "YT2", "", "" }, Cells(2));
                }
                // An empty table name makes the sheet name fall back to Sheet1.
                dt.TableName = "";
                Tool.CreateExcel(dt, path);
                using (FileStream fs = File.OpenRead(path))
                    Assert.Equal("Sheet1", new XSSFWorkbook(fs).GetSheetAt(0).SheetName);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Time2HourKeepsWholeHours()
        {
            // Fractions are cut toward zero rather than rounded, so 49.999 gives 49 and -3.2 gives
            // -3. A trailing 小时 is accepted, and empty or non-numeric input gives 暂无时间.
            Assert.Equal("48小时", Tool.time2hour("48"));
            Assert.Equal("49小时", Tool.time2hour("49.999"));
            Assert.Equal("49小时", Tool.time2hour("49.5小时"));
            Assert.Equal("-3小时", Tool.time2hour("-3.2"));
            Assert.Equal("暂无时间", Tool.time2hour(""));
            Assert.Equal("暂无时间", Tool.time2hour("abc"));
        }

        [Fact]
        public void PurgeKeepsFirstOccurrenceInOrder()
        {
            List<string> list = new List<string> { "B", "A", "B", "B", "B", "C", "a", "A", "C" };
            // Duplicates are removed through the ref parameter, keeping each first occurrence in
            // its original order. Comparison is case-sensitive, so "a" survives next to "A".
            Tool.Purge(ref list);
            Assert.Equal(new[] { "B", "A", "C", "a" }, list);
            List<string> empty = new List<string>();
            Tool.Purge(ref empty);
            Assert.Empty(empty);
        }
    }
}
