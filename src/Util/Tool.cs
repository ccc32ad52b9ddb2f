/*
 * Gathers static helpers used across the application. They format hour counts and timestamps,
 * encode with Base64 and MD5, read and write appSettings, and export a DataTable to an xlsx file.
 * Others launch the browser and read VIP flags from APIUtil.userInfo. The largest routine
 * re-classifies tracking status: it reads per-company matching rules from the wuliu_config table
 * in SQLite, runs them against each task item's tracking text, and writes every resulting status
 * change back in one transaction.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SolvaRen.API;

namespace SolvaRen.Util
{
    class Tool
    {
        /// <summary>
        /// 列表去重
        /// </summary>
        /// <param name="needToPurge"></param>
        public static void Purge(ref List<string> needToPurge)
        {
            // Keeps the first occurrence of each string and removes later equals in place,
            // preserving order; for example, [a,b,a,c,b] becomes [a,b,c]. Equality means CompareTo
            // returns 0, which is a culture-sensitive comparison, and Count is re-read on every
            // pass because the list shrinks.
            for (int i = 0; i < needToPurge.Count - 1; ++i)
            {
                string curr = needToPurge[i];
                for (int j = i + 1; j < needToPurge.Count; ++j)
                {
                    if (curr.CompareTo(needToPurge[j]) == 0)
                    {
                        needToPurge.RemoveAt(j);
                        // Steps back so that the element which shifted into position j is checked
                        // as well.
                        j--;
                    }
                }
            }
        }

        /// <summary>
        /// 使用时带天
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string time2day(string time)
        {
            // Accepts text such as "50.5小时": the unit is stripped and everything from the first
            // dot on is cut off, and any other non-integer text yields the placeholder instead.
            time = time.Replace("小时", "");
            time = time.Split('.')[0];
            int itime=0;
            try
            {
                itime = int.Parse(time);
            }
            catch
            {
                return "暂无时间";
            }
            // Splits whole hours into days and leftover hours, so 50 gives 2天2小时, while 5 gives
            // 5小时 with no day part.
            int day = itime / 24;
            itime = itime % 24;
            string dayStr = "";
            if(day > 0)
                dayStr = day.ToString()+"天";
            return dayStr+itime.ToString()+"小时";
        }
        /// <summary>
        /// 使用时不带天
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string time2hour(string time)
        {
            // Parses like time2day but keeps the total in hours, so "50.5小时" becomes "50小时".
            time = time.Replace("小时", "");
            time = time.Split('.')[0];
            int itime = 0;
            try
            {
                itime = int.Parse(time);
            }
            catch
            {
                return "暂无时间";
            }
            return itime.ToString() + "小时";
        }

        /// <summary>
        /// Base64加密，采用指定编码方式加密
        /// </summary>
        /// <param name="code_type">编码方式</param>
        /// <param name="code">待加密的明文</param>
        /// <returns>加密后的字符串</returns>
        public static string EncodeBase64(string code_type, string code)
        {
            string encode = "";
            // The encoding lookup sits outside the try, so an unknown code_type name throws to the
            // caller rather than falling back.
            byte[] bytes = Encoding.GetEncoding(code_type).GetBytes(code);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = code;
            }
            return encode;
        }

        /// <summary>
        /// Base64解密，采用指定编码方式解密
        /// </summary>
        /// <param name="code_type">编码方式</param>
        /// <param name="code">待解密的密文</param>
        /// <returns>解密后的字符串</returns>
        public static string DecodeBase64(string code_type, string code)
        {
            string decode = "";
            // Input that is not valid Base64 is returned unchanged instead of raising an error.
            try
            {
                byte[] bytes = Convert.FromBase64String(code);
                decode = Encoding.GetEncoding(code_type).GetString(bytes);
            }
            catch
            {
                decode = code;
            }
            return decode;
        }

        /// <summary>
        /// MD5加密字符串
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string md5(string str)
        {
            try
            {
                // Produces the lowercase 32-character hex digest of the UTF-8 bytes; if anything
                // throws, the message goes to the console and the input is returned unchanged.
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] bytValue = Encoding.UTF8.GetBytes(str);
                byte[] bytHash = md5.ComputeHash(bytValue);
                md5.Clear();
                string sTemp = "";
                for (int i = 0; i < bytHash.Length; i++)
                {
                    // ToString("X") drops the leading zero for bytes below 16, so PadLeft restores
                    // two digits: 0x0A gives "A", then "0A".
                    sTemp += bytHash[i].ToString("X").PadLeft(2, '0');
                }
                str = sTemp.ToLower();
            }
            catch (Exception ex)
            {
Console.WriteLine(ex.Message);
            }
            return str;
        }

        /// <summary>
        /// 把单引号改为双引号
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string resetInfoStr(object info)
        {
            if (info == null)
            {
                return null;
            }
            string infostr = info.ToString();
            // Every single quote becomes a double quote, so {'a':1} turns into {"a":1}.
            infostr = infostr.Replace('\'', '"');
            return infostr;
        }

        /// <summary>
        /// 获取时间戳
        /// </summary>
        public static string GetTimeStamp(bool bflag)
        {
            // Measures elapsed time since the Unix epoch in UTC; bflag true returns whole seconds,
            // false returns milliseconds, both rounded by Convert.ToInt64.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            string ret = string.Empty;
            if (bflag)
                ret = Convert.ToInt64(ts.TotalSeconds).ToString();
            else
                ret = Convert.ToInt64(ts.TotalMilliseconds).ToString();

            return ret;
        }

        public static void CreateExcel(DataTable dt, string path)
        {
            XSSFWorkbook wk = new XSSFWorkbook();
            ISheet sheet;
            if (string.IsNullOrEmpty(dt.TableName))
                sheet = wk.CreateSheet("Sheet1");
            else
                sheet = wk.CreateSheet(dt.TableName);

            // 表头  
            IRow row = sheet.CreateRow(0);
            // Row 0 carries the column names, and the loop below shifts each data row down by one,
            // so table row 0 lands on sheet row 1.
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                ICell cell = row.CreateCell(c);
                cell.SetCellValue(dt.Columns[c].ColumnName);
            }

            // 数据  
            for (int i = 1; i <= dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i - 1];
                row = sheet.CreateRow(i);
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    ICell cell = row.CreateCell(j);
                    // Every value is written as a string cell, so numbers and dates keep no
                    // numeric type in the sheet.
                    cell.SetCellValue(dr[j].ToString());
                }
            }
            // Adds an autofilter across the header row's columns and freezes that row so it stays
            // visible while scrolling.
            sheet.SetAutoFilter(new CellRangeAddress(0, 0, 0, dt.Columns.Count - 1));
            sheet.CreateFreezePane(0, 1, 0, 1);

            // 转为字节数组  
            MemoryStream stream = new MemoryStream();
            // The workbook is serialized to memory first, then its bytes go to path, which
            // FileMode.Create overwrites if the file exists.
            wk.Write(stream);

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] data = stream.ToArray();
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }

        /// <summary>
        /// 获取配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string getConfig(string key)
        {
            // Reads the appSettings section as last loaded, so a value saved through saveConfig is
            // seen only because that method refreshes the section.
            return ConfigurationManager.AppSettings[key];
        }

        public static void saveConfig(string key, string val)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, val);
            }
            else
            {
                config.AppSettings.Settings[key].Value = val;
            }

            config.Save();
            // Without this refresh, getConfig would keep returning the value cached before the
            // save.
            ConfigurationManager.RefreshSection("appSettings");
        }
        public static void openExplore(string url)
        {
            // Starts the registry's default http handler directly, passing the url as its
            // argument.
            System.Diagnostics.Process.Start(DefaultWebBrowserFilePath(), url);
        }
        public static string DefaultWebBrowserFilePath()
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command", false);
            string s = key.GetValue("").ToString();
            // When the command is quoted, as in "C:\b\b.exe" -- "%1", only the text inside the
            // first pair of quotes is kept; an unquoted command is returned whole, arguments
            // included.
            if (s.Contains("\""))
            {
                s = s.TrimStart('"');
                s = s.Substring(0, s.IndexOf('"'));
            }
            key.Close();

            return s;
        }

        public static bool isVip()
        {
            // Any vipType name containing 会员 counts, including 超级会员, so isSuperVip being true
            // implies isVip is true.
            if (APIUtil.userInfo["vipType"]["name"].ToString().Contains("会员"))
            {
                return true;
            }
            else
                return false;
        }
        public static bool isSuperVip()
        {
            if (APIUtil.userInfo["vipType"]["name"].ToString().Equals("超级会员"))
            {
                return true;
            }
            else
                return false;
        }

        public static string ConvertLongToDateTimeString(long timestamp)
        {
            // The input is in milliseconds; the result is formatted as local time.
            DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static bool isUseCuoFen()
        {
            return APIUtil.userInfo["vipType"]["useCuofen"].ToObject<bool>();
        }

        public static string getVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private static string sqlEscape(string value)
        {
            // Doubles single quotes so a value can sit inside a single-quoted SQL literal, for
            // example O'Neil becomes O''Neil; null passes through.
            return value == null ? null : value.Replace("'", "''");
        }

        public static void wuliuReSet(string company, string taskId)
        {
            // Every company name containing EMS shares the one rule set stored under EMS.
            if (company.Contains("EMS"))
            {
                company = "EMS";
            }
            string companySql = sqlEscape(company);

            object yichang_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='异常件' AND company='" + companySql + "';");
            object daishu_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='代收' AND company='" + companySql + "';");
            object qianshou_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='已签收' AND company='" + companySql + "';");

            // A missing rule is seeded with its default (异常件 matches 退回, 代收 matches 代收, 已签收
            // matches 已签收) and then read back before use below.
            if (yichang_obj == null)
            {
                SQLite.ExecuteSql("INSERT INTO 'wuliu_config'('company', 'name', 'content') VALUES ('" + companySql + "','异常件','退回');");
                yichang_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='异常件' AND company='" + companySql + "';");
            }

            if (daishu_obj == null)
            {
                SQLite.ExecuteSql("INSERT INTO 'wuliu_config'('company', 'name', 'content') VALUES ('" + companySql + "','代收','代收');");
                daishu_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='代收' AND company='" + companySql + "';");
            }

            if (qianshou_obj == null)
            {
                SQLite.ExecuteSql("INSERT INTO 'wuliu_config'('company', 'name', 'content') VALUES ('" + companySql + "','已签收','已签收');");
                qianshou_obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name='已签收' AND company='" + companySql + "';");
            }

            // Rows are processed newest id first. Each row not typed 无物流 is tested against the
            // rule sets in fixed priority, 异常件, then 已签收, then 代收, stopping at the first set that
            // matches.
            DataTable dataTable = SQLite.GetDataTable("SELECT * FROM task_item_" + taskId + " ORDER BY id DESC;");

            List<string> sqlList = new List<string>();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                if (dataTable.Rows[i]["type"].Equals("无物流"))
                {
                    continue;
                }
                for (int j = 0; j < 3; j++)
                {
                    string re_content = "";
                    string typeWhat = "";
                    if(j == 0)
                    {
                        re_content = yichang_obj.ToString();
                        typeWhat = "异常件";
                    }else if(j == 1)
                    {
                        re_content = qianshou_obj.ToString();
                        typeWhat = "已签收";
                    }
                    else if (j == 2)
                    {
                        re_content = daishu_obj.ToString();
                        typeWhat = "代收";
                    }
                    // An empty rule set marks the row 运输中 and moves on, so a later set that
                    // matches still overwrites that type, because its UPDATE runs later in the
                    // same transaction.
                    if (re_content.Equals(""))
                    {
                        sqlList.Add(string.Format("UPDATE \'task_item_{0}\' SET \'type\'=\'运输中\' WHERE id = {1};", taskId, dataTable.Rows[i]["id"]));
                        continue;
                    }
                    // In a rule, XXX stands for any text (matched lazily as ".+?") and every other
                    // character stands for itself. Spaces and carriage returns are removed, and
                    // each remaining line is a separate pattern.
                    re_content = re_content.Replace("\r", "");
                    re_content = re_content.Replace(" ", "");
                    // The rule line 由XXX代收, for example, yields the pattern 由.+?代收, which matches
                    // 由门卫代收.
                    string[] res = re_content.Split('\n').Select(r => Regex.Escape(r).Replace("XXX", ".+?")).ToArray();
                    Match mc = null;
                    //把物流信息按“\n\n”分割存为数组
                    string info = dataTable.Rows[i]["info"].ToString();
                    //如果没有物流
                    if (info.Equals("") || info.Length < 6)
                    {
                        // Skipping here also skips the 运输中 fallback at j == 2, so a row with under
                        // six characters of tracking text keeps its type unless an empty rule set
                        // updated it.
                        continue;
                    }
                    // Tracking entries are separated by blank lines and read as time|description;
                    // the first entry that matches any rule line ends the search.
                    string[] infoList = Regex.Split(info, "\\n\\n", RegexOptions.IgnoreCase);

                    foreach (string imd in infoList)
                    {
                        for (int k = 0; k < res.Length; k++)
                        {
                            if (res[k].Equals(""))
                            {
                                continue;
                            }
                            mc = Regex.Match(imd, res[k]);
                            if (mc.Length > 0)
                            {
                                if (j == 1 || j == 2)
                                {
                                        // For 已签收 and 代收 matches, the text before the first | is
                                        // stored as the sign-off time and the next |-separated
                                        // segment as the sign-off description.
                                        sqlList.Add(string.Format("UPDATE \'task_item_{0}\' SET \'qianshou_time\'=\'{1}\' WHERE id = {2};", taskId, sqlEscape(imd.Split('|')[0].Trim()), dataTable.Rows[i]["id"]));
                                        sqlList.Add(string.Format("UPDATE \'task_item_{0}\' SET \'qianshou_info\'=\'{1}\' WHERE id = {2};", taskId, sqlEscape(imd.Split('|')[1].Trim()), dataTable.Rows[i]["id"]));
                                }
                                    
                                break;
                            }
                        }
                        if (mc != null && mc.Length > 0)
                        {
                            break;
                        }
                    }
                    // A match sets type to the current rule set's name and leaves the rule loop,
                    // so lower-priority sets are never tried for this row.
                    if (mc != null && mc.Length > 0)
                    {
                        sqlList.Add(string.Format("UPDATE \'task_item_{0}\' SET \'type\'=\'{1}\' WHERE id = {2};", taskId, typeWhat , dataTable.Rows[i]["id"]));
                        break;
                    }
                    // Reached with j == 2 only after no rule set has matched, so the row falls
                    // back to 运输中.
                    if (j == 2)
                    {
                        sqlList.Add(string.Format("UPDATE \'task_item_{0}\' SET \'type\'=\'运输中\' WHERE id = {1};", taskId, dataTable.Rows[i]["id"]));
                    }
                }
            }

            // All updates collected for every row run together through ExecuteSqlTran, so nothing
            // is written until the whole table has been scanned.
            SQLite.ExecuteSqlTran(sqlList);
        }
    }
}
