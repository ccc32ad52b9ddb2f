/*
 * Static helpers over one SQLite file. Each public call opens a fresh connection through open,
 * runs one command or one transaction, and disposes everything before it returns. The first open
 * for a given dbPath turns on WAL journaling and runs the fixed schema. That creates any missing
 * tables and seeds rule row 1 only when no row with that id exists. Queries return DataTables
 * whose columns are typed long or string. Item tables for each task are created on demand from a
 * shared column list.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;

namespace SolvaRen.Util
{
    /// <summary>
    /// 本地数据库，程序目录下的一个 SQLite 文件，首次使用时建表
    /// </summary>
    class SQLite
    {
        /// <summary>
        /// 数据库文件路径
        /// </summary>
        public static string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolvaRen.db");

        /// <summary>
        /// Holds the dbPath the schema was last applied to. If dbPath is reassigned, the next open
        /// applies the schema to the new file.
        /// </summary>
        private static string initPath = null;
        private static readonly object initLock = new object();

        /// <summary>
        /// Appended after a table name by createSQLTable, so every task's item table has this same
        /// layout.
        /// </summary>
        private const string itemColumns = @"(
            id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER, state TEXT, company TEXT, order_number TEXT,
            phone_number TEXT, query_time TEXT, send_time TEXT, new_time TEXT, info_count INTEGER, info TEXT,
            type TEXT, time_com TEXT, send_time_to_now TEXT, new_time_to_now TEXT, now_province TEXT,
            now_city TEXT, delay_info TEXT, cuofen_info TEXT, remark TEXT, is_star TEXT,
            qianshou_time TEXT, qianshou_info TEXT, zhongliang TEXT);";

        /// <summary>
        /// Runs as one batch, in this order, on the first open. Each statement uses IF NOT EXISTS
        /// or INSERT OR IGNORE, so running the batch against an existing file changes nothing.
        /// </summary>
        private static readonly string[] schema = {
            @"CREATE TABLE IF NOT EXISTS task (
                id INTEGER PRIMARY KEY AUTOINCREMENT, create_time TEXT, task_name TEXT, company_code TEXT,
                company TEXT, count INTEGER, rate TEXT, complete_time TEXT, pay_info TEXT, remark TEXT,
                mark TEXT, order_text TEXT, phone_text TEXT, company_index INTEGER, pay_index INTEGER,
                is_quicken TEXT DEFAULT '未开始', system_text TEXT, user_phone TEXT, is_vip INTEGER);",
            @"CREATE TABLE IF NOT EXISTS task_star (
                id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER, order_number TEXT, company TEXT,
                phone_number TEXT, query_time TEXT, send_time TEXT, new_time TEXT, info_count INTEGER,
                info TEXT, type TEXT, state TEXT, time_com TEXT, send_time_to_now TEXT,
                new_time_to_now TEXT, now_province TEXT, now_city TEXT, delay_info TEXT,
                cuofen_info TEXT, remark TEXT);",
            "CREATE TABLE IF NOT EXISTS wuliu_config (id INTEGER PRIMARY KEY AUTOINCREMENT, company TEXT, name TEXT, content TEXT);",
            "CREATE TABLE IF NOT EXISTS rule_config (id INTEGER PRIMARY KEY AUTOINCREMENT, content TEXT);",
            @"INSERT OR IGNORE INTO rule_config (id, content) VALUES (1, '{""cuofen_model"":""到达XXX中心\n发往XXX中心"",""cuofen_count"":""2"",""cuofen_time"":""20"",""delay_paisong_time"":""24"",""delay_paisong_1model"":""派件"",""delay_paisong_2model"":""签收"",""delay_zhongzhuan_time"":""48"",""delay_zhongzhuan_1model"":""发往"",""delay_zhongzhuan_2model"":""到达"",""delay_stop_time"":""72""}');"
        };

        /// <summary>
        /// 每次调用使用自己的连接；数据库忙时等待而不是直接失败
        /// </summary>
        private static SqliteConnection open()
        {
            SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, DefaultTimeout = 60 }.ToString());
            conn.Open();
            // The lock makes concurrent first calls apply the schema only once. If the setup
            // throws, initPath stays unchanged and the next call tries again.
            lock (initLock)
            {
                if (initPath != dbPath)
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL;" + string.Join("", schema);
                        cmd.ExecuteNonQuery();
                    }
                    initPath = dbPath;
                }
            }
            return conn;
        }

        private static SqliteCommand command(SqliteConnection conn, string sql, SqliteParameter[] parameters)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        public static DataTable GetDataTable(string sql)
        {
            using (SqliteConnection conn = open())
            using (SqliteCommand cmd = command(conn, sql, new SqliteParameter[0]))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                DataTable table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Only a declared INTEGER column becomes long, and every other type becomes
                    // string; for example task.count is long and task.rate is string.
                    bool isInt = reader.GetDataTypeName(i).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
                    table.Columns.Add(reader.GetName(i), isInt ? typeof(long) : typeof(string));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object value = reader.GetValue(i);
                        // Numbers held in non-integer columns are formatted with the invariant
                        // culture, so the text is the same on any locale. NULL stays DBNull.
                        if (value is DBNull || table.Columns[i].DataType == typeof(long))
                            values[i] = value;
                        else
                            values[i] = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        /// <summary>
        /// Returns the row count reported by ExecuteNonQuery. Parameters bind by name, such as $id.
        /// </summary>
        public static int ExecuteSql(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteConnection conn = open())
            using (SqliteCommand cmd = command(conn, sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 在一个事务中执行全部语句，出错时全部回滚并抛给调用者
        /// </summary>
        public static void ExecuteSqlTran(List<string> sqlList)
        {
            // An exception before Commit disposes the transaction without committing it, which
            // rolls it back. An empty list commits nothing.
            using (SqliteConnection conn = open())
            using (SqliteTransaction tran = conn.BeginTransaction())
            {
                foreach (string sql in sqlList)
                {
                    using (SqliteCommand cmd = command(conn, sql, new SqliteParameter[0]))
                    {
                        // Each command has to be enlisted in the open transaction explicitly.
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// 第一行第一列的值，没有行或值为 NULL 时返回 null
        /// </summary>
        public static object GetSingle(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteConnection conn = open())
            using (SqliteCommand cmd = command(conn, sql, parameters))
            {
                object obj = cmd.ExecuteScalar();
                return obj is DBNull ? null : obj;
            }
        }

        /// <summary>
        /// Builds the table name by concatenation, so taskId 7 gives task_item_7. Calling it again
        /// for the same id does nothing.
        /// </summary>
        public static void createSQLTable(string taskId)
        {
            ExecuteSql("CREATE TABLE IF NOT EXISTS task_item_" + taskId + itemColumns);
        }

        /// <summary>
        /// Reruns the task_star statement from the schema, which recreates that table if it was
        /// dropped.
        /// </summary>
        public static void createSQLStarTable()
        {
            ExecuteSql(schema[1]);
        }
    }
}
