/*
 * Shows the parcel rows of one lookup task, which are stored in the per-task SQLite table
 * task_item_{id}. The constructor first adds any columns that older task tables lack. tableInit
 * then rebuilds one DataTable per tab on a worker thread and binds the selected one to the grid.
 * Every edit (remark, star, type filter, delay and misroute scan) writes to the database and then
 * calls tableInit, which rebuilds all tabs. The search tab (index 8) is also replaced directly by
 * queryOrder and queryOrderMoreKey, so the positions in viewDtArr must match the TabItem order in
 * the XAML.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaRen.Util;

namespace SolvaRen.Win
{
	/// <summary>
	/// OrderInfo.xaml 的交互逻辑
	/// </summary>
	public partial class OrderInfo : Window
	{
		/// <summary>
		/// First row of the task table passed to the constructor. Its "id" names the task_item_{id}
		/// table that every query here uses.
		/// </summary>
		private DataRow orderRowInfo;
		/// <summary>
		/// One table per tab, in the XAML tab order, with index 8 holding search results.
		/// tableInitTask replaces the whole list on each reload.
		/// </summary>
		private List<DataTable> viewDtArr = new List<DataTable>();
		/// <summary>
		/// Last text taken from the search box. A reload rebuilds tab 8 from it with SQL LIKE over
		/// every row, not with the regex filter over one tab that queryOrder uses.
		/// </summary>
		private string queryKey = "";
		private bool isDayTime = false;
		/// <summary>
		/// order must have at least one row, because Rows[0] is read without a check. The schema
		/// upgrade runs synchronously on the UI thread before loading starts.
		/// </summary>
		public OrderInfo(DataTable order)
		{
			InitializeComponent();

			dataGrid.AutoGenerateColumns = false;
			// Row headers show 1-based row numbers (see dataGrid_LoadingRow).
			dataGrid.LoadingRow += new EventHandler<DataGridRowEventArgs>(dataGrid_LoadingRow);

			orderRowInfo = order.Rows[0];
			orderInfo.Content = string.Format("公司：{0} |  总单数：{1}  |  查询时间：{2} |  完成查询时间：{3}", orderRowInfo["company"], orderRowInfo["count"], orderRowInfo["create_time"], orderRowInfo["complete_time"]);
		  
		   
			// Tests for the column by searching the stored CREATE statement text with LIKE, so any
			// column whose name contains "is_star" also counts as present.
			DataTable dtall = SQLite.GetDataTable(string.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%is_star%';", orderRowInfo["id"]));
			if (dtall.Rows.Count < 1)
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表没有is_star字段，开始准备添加", orderRowInfo["id"]));
				// After adding the column, every row is set to '0'. tableCom treats anything other
				// than "0", including NULL, as starred, so without this backfill every old row
				// would show 已收藏.
				SQLite.GetSingle(string.Format("ALTER TABLE task_item_{0} ADD COLUMN is_star char(1);", orderRowInfo["id"]));

				dtall = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} ORDER BY id ASC;", orderRowInfo["id"]));
				List<string> sqlArr = new List<string>();
				foreach (DataRow item in dtall.Rows)
				{
					sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET is_star='0' WHERE id = {1};", orderRowInfo["id"], item["id"]));
				}
				// All the backfill updates go to the database in a single ExecuteSqlTran call.
				SQLite.ExecuteSqlTran(sqlArr);
			}
			else
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表已有is_star字段", orderRowInfo["id"]));
			}
			// qianshou_time, qianshou_info and zhongliang are added the same way but with no
			// backfill, so existing rows keep NULL in them.
			dtall = SQLite.GetDataTable(string.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%qianshou_time%';", orderRowInfo["id"]));
			if (dtall.Rows.Count < 1)
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表没有qianshou_time字段，开始准备添加", orderRowInfo["id"]));
				SQLite.GetSingle(string.Format("ALTER TABLE task_item_{0} ADD COLUMN qianshou_time char(20);", orderRowInfo["id"]));
			}
			else
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表已有qianshou_time字段", orderRowInfo["id"]));
			}
			dtall = SQLite.GetDataTable(string.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%qianshou_info%';", orderRowInfo["id"]));
			if (dtall.Rows.Count < 1)
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表没有qianshou_info字段，开始准备添加", orderRowInfo["id"]));
				SQLite.GetSingle(string.Format("ALTER TABLE task_item_{0} ADD COLUMN qianshou_info TEXT;", orderRowInfo["id"]));
			}
			else
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表已有qianshou_info字段", orderRowInfo["id"]));
			}

			
			dtall = SQLite.GetDataTable(string.Format("SELECT * FROM sqlite_master WHERE name = 'task_item_{0}' AND sql LIKE '%zhongliang%';", orderRowInfo["id"]));
			if (dtall.Rows.Count < 1)
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表没有zhongliang字段，开始准备添加", orderRowInfo["id"]));
				SQLite.GetSingle(string.Format("ALTER TABLE task_item_{0} ADD COLUMN zhongliang char(20);", orderRowInfo["id"]));
			}
			else
			{
				Console.WriteLine(string.Format("旧版本兼容：task_item_{0}表已有zhongliang字段", orderRowInfo["id"]));
			}

			// Loading starts only after all the ALTER statements, so every query below can rely on
			// these columns existing.
			tableInit();
		}

		//转义SQL字符串中的单引号
		private static string sqlText(object value)
		{
			// Doubles single quotes so that the value can sit inside a '...' SQL literal. For
			// example, O'Neil becomes O''Neil. null becomes an empty string.
			return value == null ? "" : value.ToString().Replace("'", "''");
		}

		/// <summary>
		/// Runs on the worker thread started by tableInit. It queries the database there and sends
		/// header and grid changes to the UI thread through Dispatcher.Invoke. tabArr must list the
		/// tabs in the same order as the XAML.
		/// </summary>
		public void tableInitTask()
		{
			viewDtArr = new List<DataTable>();
			string[] tabArr = { "全部", "无物流", "运输中", "代收", "已签收", "异常件", "延误件", "错分件", "查找" };
			int index = 0;
			foreach (string tab in tabArr)
			{
				DataTable dt = new DataTable();
				switch (tab)
				{
					case "全部":
						dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} ORDER BY id ASC;", orderRowInfo["id"]));
						break;
					case "延误件":
						// The delay and misroute tabs list the rows where a scan stored delay_info
						// or cuofen_info. Button_Click_2 sets all other rows back to NULL.
						dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} WHERE delay_info IS NOT null ORDER BY id ASC;", orderRowInfo["id"]));
						break;
					case "错分件":
						dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} WHERE cuofen_info IS NOT null ORDER BY id ASC;", orderRowInfo["id"]));
						break;
					case "查找":
						// With no search key, the search tab gets a table with no columns and no
						// rows.
						if (queryKey.Equals(""))
						{
							dt = new DataTable();
						}
						else
						{
							// Searches for the same key in number, company, tracking text and
							// remark. SQLite LIKE ignores case only for ASCII letters.
							dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} WHERE order_number LIKE '%{1}%' OR company LIKE '%{2}%' OR info LIKE '%{3}%' OR remark LIKE '%{4}%' ORDER BY id ASC;", orderRowInfo["id"], sqlText(queryKey), sqlText(queryKey), sqlText(queryKey), sqlText(queryKey)));
						}
						break;
					default:
						// The tab's own name is the filter text. For example, "运输中" matches any
						// row whose type contains 运输中, so renaming a tab changes what that tab
						// shows.
						dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_item_{0} WHERE type LIKE '%{1}%' ORDER BY id ASC;", orderRowInfo["id"], tab));
						break;
				}

				//整理
				dt = tableCom(dt);
			   
				viewDtArr.Add(dt);

				// Invoke waits until the UI thread has run the lambda, so the lambda reads index
				// before the index++ below runs.
				this.Dispatcher.Invoke(new Action(() =>
				{
					((TabItem)tabControl.Items.GetItemAt(index)).Header = tab + " " + dt.Rows.Count.ToString();
				}));
				index++;
			}
			this.Dispatcher.Invoke(new Action(() =>
			{
				// Fresh tables come straight from the database, so the day-display checkbox state
				// is applied to them again.
				dayTimeEvent();
				int selectIndex = tabControl.SelectedIndex;
				// SelectedIndex is -1 when no tab is selected. Falling back to the "全部" table
				// covers that case.
				if (selectIndex < 0) selectIndex = 0;
				dataGrid.ItemsSource = viewDtArr[selectIndex].DefaultView;
				loaddingGrid.Visibility = Visibility.Collapsed;
				mainGrid.Visibility = Visibility.Visible;
			}));
		}
		/// <summary>
		/// firstInfo holds the tracking text up to the first '\n'. is_star_str shows 未收藏 only when
		/// is_star is exactly "0". Adding a column that already exists makes Columns.Add throw, so
		/// a table must not be passed in twice.
		/// </summary>
		public DataTable tableCom(DataTable table)
		{
			table.Columns.Add("firstInfo", Type.GetType("System.String"));
			table.Columns.Add("is_star_str", Type.GetType("System.String"));
			for (int j = 0; j < table.Rows.Count; j++)
			{
				string info = table.Rows[j]["info"].ToString();
				string firstinfo = info.Split('\n')[0];
				table.Rows[j]["firstInfo"] = firstinfo;
				if (table.Rows[j]["is_star"].ToString().Equals("0"))
				{
					table.Rows[j]["is_star_str"] = "未收藏";
				}
				else
				{
					table.Rows[j]["is_star_str"] = "已收藏";
				}
			}
			return table;
		}
		/// <summary>
		/// Shows the loading overlay, then starts a new thread that rebuilds every tab.
		/// tableInitTask brings the main grid back when it finishes.
		/// </summary>
		public void tableInit()
		{
			loaddingGrid.Visibility = Visibility.Visible;
			mainGrid.Visibility = Visibility.Collapsed;
			Thread thread = new Thread(new ThreadStart(tableInitTask));
			thread.Start();
		}
		public void changeTabel(object sender, EventArgs e)
		{
			// Relies on viewDtArr holding one table per tab at the same index.
			dataGrid.ItemsSource = viewDtArr[tabControl.SelectedIndex].DefaultView;
		}
		//显示行号
		public void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			e.Row.Header = e.Row.GetIndex() + 1;
		}

		/// <summary>
		/// 查看物流信息
		/// </summary>
		private void btnInfo(object sender, RoutedEventArgs e)
		{
			// dataGridMenu_Opened selects row 0 when nothing is selected. On an empty tab
			// nothing can be selected, and the context-menu handlers do nothing.
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			new OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
		}

		/// <summary>
		/// 导出这一页
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Exports the table behind the current tab, including the added display columns.
			new OutExcel(viewDtArr[tabControl.SelectedIndex], false).ShowDialog();
		}

		/// <summary>
		/// 规则设置
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			new Rule().ShowDialog();
		}

		/// <summary>
		/// 修改备注
		/// </summary>
		private void btnRemakr(object sender, RoutedEventArgs e)
		{
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			OrderRemake orderRemake = new OrderRemake();
			orderRemake.remarkText.Text = row["remark"].ToString();
			orderRemake.ShowDialog();
			// isOK stays false when the dialog is cancelled, so nothing is written in that case.
			if (!orderRemake.isOK) return;

			SQLite.ExecuteSql(string.Format(@"UPDATE 'task_item_{0}' SET remark = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlText(orderRemake.remarkStr), row["id"]));
			MessageBox.Show("备注添加成功", "提示");

			// A full reload makes the new remark appear in every tab, including a search tab
			// rebuilt from queryKey.
			tableInit();
		}

		//打开浏览器
		private void btnBaidu(object sender, RoutedEventArgs e)
		{
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			// Opens a web search for the parcel number followed by the company name and 快递.
			Tool.openExplore(string.Format("https://www.baidu.com/s?ie=utf-8&f=8&rsv_bp=1&ch=1&wd={0}{1}快递", row["order_number"], row["company"]));
		}

		//收藏/取消收藏
		private void btnStar(object sender, RoutedEventArgs e)
		{
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			string action = "1";
			// Any copy of this parcel number in task_star is deleted first, so starring never
			// leaves a duplicate and unstarring leaves no copy.
			SQLite.ExecuteSql(string.Format(@"DELETE FROM 'task_star' WHERE order_number = '{0}';", sqlText(row["order_number"])));
			// Only a stored "1" counts as starred here, so a NULL is_star value leads to starring.
			if (row["is_star"].Equals("1"))
			{
				action = "0";
			}
			else {
				string phone = "无";
				// Older task tables may lack phone_number, in which case the copy gets "无".
				if (row.Table.Columns.Contains("phone_number"))
				{
					phone = row["phone_number"].ToString();
				}
				// Copies the row into task_star. task_id and info_count go in without quotes, so
				// they must be numeric.
				SQLite.ExecuteSql(string.Format(@"INSERT INTO 'task_star'(
                                'task_id','order_number','company','phone_number','query_time',
                                'send_time','new_time' ,'info_count' ,'info' ,
                                'type' ,'state' ,'time_com' ,'send_time_to_now' ,
                                'new_time_to_now' ,'now_province' ,'now_city' ,'delay_info' ,
                                'cuofen_info' ,'remark' 
                                ) VALUES (
                                {0}, '{1}', '{2}', '{3}', '{4}',
                                '{5}', '{6}', {7}, '{8}',
                                '{9}', '{10}', '{11}', '{12}',
                                '{13}', '{14}', '{15}', '{16}',
                                '{17}', '{18}');",
                row["task_id"], sqlText(row["order_number"]), sqlText(row["company"]), sqlText(phone), sqlText(row["query_time"]),
                sqlText(row["send_time"]), sqlText(row["new_time"]), row["info_count"], sqlText(row["info"]),
                sqlText(row["type"]), sqlText(row["state"]), sqlText(row["time_com"]), sqlText(row["send_time_to_now"]),
                sqlText(row["new_time_to_now"]), sqlText(row["now_province"]), sqlText(row["now_city"]), sqlText(row["delay_info"]),
                sqlText(row["cuofen_info"]), sqlText(row["remark"])
                ));
			}
			// Flips the flag in the task table and reloads, which refreshes the 收藏 button text
			// through tableCom.
			SQLite.ExecuteSql(string.Format(@"UPDATE 'task_item_{0}' SET is_star = '{1}' WHERE id = {2};", orderRowInfo["id"], action, row["id"]));
			tableInit();
		}

		//快速查询
		private void queryOrder(object sender, RoutedEventArgs e)
		{
			queryKey = queryText.Text;
			// An empty key clears the search tab to a table with no columns, so the grid shows
			// nothing.
			if (queryKey.Equals("")) viewDtArr[8] = new DataTable();
			else
			{
				// Filters the currently selected tab in memory. When that tab is already the
				// search tab, this narrows the previous results.
				var dtsource = viewDtArr[tabControl.SelectedIndex];
				// Clone copies the columns, including firstInfo and is_star_str, so the copied
				// rows need no tableCom pass.
				var dtnow = dtsource.Clone();
				// The key is matched as plain text, like the LIKE search a reload builds from it.
				string keyPattern = Regex.Escape(queryKey);
				for (int i = 0; i < dtsource.Rows.Count; i++)
				{
					Match mc = Regex.Match(dtsource.Rows[i]["order_number"].ToString(), keyPattern);
					if (mc.Length > 0)
					{
						dtnow.Rows.Add(dtsource.Rows[i].ItemArray);
						continue;
					}
					mc = Regex.Match(dtsource.Rows[i]["company"].ToString(), keyPattern);
					if (mc.Length > 0)
					{
						dtnow.Rows.Add(dtsource.Rows[i].ItemArray);
						continue;
					}
					mc = Regex.Match(dtsource.Rows[i]["info"].ToString(), keyPattern);
					if (mc.Length > 0)
					{
						dtnow.Rows.Add(dtsource.Rows[i].ItemArray);
						continue;
					}
					mc = Regex.Match(dtsource.Rows[i]["remark"].ToString(), keyPattern);
					if (mc.Length > 0)
					{
						dtnow.Rows.Add(dtsource.Rows[i].ItemArray);
						continue;
					}
				}
				// Each row is added at most once, at the first of the four columns that matches.
				viewDtArr[8] = dtnow;
			}
			((TabItem)tabControl.Items.GetItemAt(8)).Header = "查找 " + viewDtArr[8].Rows.Count.ToString();
			dataGrid.ItemsSource = viewDtArr[8].DefaultView;
			// Changing the tab raises changeTabel, which binds the same table again.
			tabControl.SelectedIndex = 8;
		}

		//批量修改备注
		private void moreRemark(object sender, RoutedEventArgs e)
		{
			OrderRemake orderRemake = new OrderRemake();
			orderRemake.ShowDialog();
			if (!orderRemake.isOK) return;
			loaddingGrid.Visibility = Visibility.Visible;
			mainGrid.Visibility = Visibility.Collapsed;
			// The batch covers every row of the current tab. The table is captured here, before
			// the worker thread starts.
			DataTable dt = viewDtArr[tabControl.SelectedIndex];
			new Thread(new ThreadStart(() =>
			{
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					// Each row is updated by its own ExecuteSql call, not as one transaction.
					SQLite.ExecuteSql(string.Format(@"UPDATE 'task_item_{0}' SET remark = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlText(orderRemake.remarkStr), dt.Rows[i]["id"]));
				}
				// The message box and tableInit touch controls, so they run back on the UI thread.
				this.Dispatcher.Invoke(new Action(() =>
				{
					MessageBox.Show("备注添加成功", "提示");
					tableInit();
				}));
			})).Start();
		}

		//查询框键盘监听
		private void queryText_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Enter runs the same search as the 查找 button.
				queryOrder(null, null);
			}
		}

		/// <summary>
		/// 查找错分件和延误件
		/// </summary>
		private void Button_Click_2(object sender, RoutedEventArgs e)
		{
			// The scan runs only when Tool.isUseCuoFen returns true.
			if (!Tool.isUseCuoFen())
			{
				MessageBox.Show("您的账号还不具备该权限，请联系客服开通", "提示");
				return;
			}
			List<string> sqlArr = new List<string>();
			// The RULE_INDEX setting picks a row of rule_config. Its content is JSON holding the
			// thresholds and patterns read below.
			int index = int.Parse(Tool.getConfig("RULE_INDEX"));
			DataTable dtScheme = SQLite.GetDataTable(string.Format(@"SELECT * FROM rule_config WHERE id = {0};", index));
			string jsonStr = dtScheme.Rows[0]["content"].ToString();
			JObject schemeObj = JObject.Parse(jsonStr);
			try
			{
				if (MessageBox.Show("开始查找【错分件】和【延误件】？（可能耗时较长，请耐心等待，如若不满足要求，请尝试进行规则设置）", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
				// A reset statement is queued for every row of the "全部" tab. Rows outside the
				// scanned tab therefore end up with both flags NULL, while scanned rows get new
				// values later in the list.
				DataTable allDt = viewDtArr[0];
				List<string> orderArr = new List<string>();

				//重置数据库状态
				for (int i = 0; i < allDt.Rows.Count; i++)
				{
					sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET delay_info = null , cuofen_info = null WHERE id = {1};", orderRowInfo["id"], allDt.Rows[i]["id"]));
				}

				// Only the rows of the currently selected tab are scanned.
				DataTable dt = viewDtArr[tabControl.SelectedIndex];
				int cuofenCount = 0, delayCount = 0;
				//开始查找

				//LBX888888888 | 00:00 | 1装卸2装卸
				//TY4234655081863 | 01:28 | 1. 顺丰单号:LBX888888888已被下单
				//TY4234655081863 | 01:55 | 1. 顺丰单号:LBX888888888已被下单
				//TY4234655081863 | 13:42 | 包裹/快件在XX转运中心进行下级地点扫描，将发往：XX速运站点


				for (int i = 0; i < dt.Rows.Count; i++)
				{
					string newinfoStr = "";
					string infoStr = dt.Rows[i]["info"].ToString();
					// Splits the tracking text into entries on blank lines. Each entry is expected
					// to look like "time | text".
					string[] infoArr = Regex.Split(infoStr, "\\n\\n", RegexOptions.IgnoreCase);
					List<string> newinfoArr = new List<string>();
					foreach (string info in infoArr)
					{
						// A fragment that comes before any '|' entry has nothing to join onto and
						// is dropped. For example, ["t1 | a", "b", "t2 | c"] becomes ["t1 | ab",
						// "t2 | c"].
						if (info.IndexOf("|") == -1)
						{
							//出现这种的说明换行了 
							//LBX888888888 | 00:00 | 1装卸2装卸
							//不包含符号|的，拼到上一个数组
							if (newinfoArr.Count > 0)
							{
								int lastIndex = newinfoArr.Count - 1;
								newinfoArr[lastIndex] = newinfoArr[lastIndex] + info;
							}
						}
						else
						{
							newinfoArr.Add(info);
						}
					}

					int j = 0;
					foreach (string info in newinfoArr)
					{
						newinfoStr += info;
						if (j != newinfoArr.Count - 1)
						{
							newinfoStr += "\n\n";
						}
						j++;
					}

					// The cleaned text is written only to the in-memory table. The database keeps
					// the original info.
					dt.Rows[i]["info"] = newinfoStr;
				}
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					string jsonInfoStr = dt.Rows[i]["info"].ToString();
					// Rows with text shorter than 6 characters queue no statement, so the earlier
					// reset leaves both flags NULL for them.
					if (jsonInfoStr.Equals("") || jsonInfoStr.Length < 6)
					{

					}
					else
					{
						string[] infoArr = Regex.Split(jsonInfoStr, "\\n\\n", RegexOptions.IgnoreCase);
						
						if(infoArr.Length < 2)
						{
							//菜鸟等返回的信息没有换行，不处理
							continue;
                        }

						// The rule values are read again for every row. cuofen_count has no
						// fallback, but cuofen_time falls back to 20 minutes when it is missing or
						// not a number.
						string cuofen_model = (string)schemeObj["cuofen_model"];
						int cuofen_count = int.Parse((string)schemeObj["cuofen_count"]);
						int cuofen_time = 20;
						try
						{
							cuofen_time = int.Parse((string)schemeObj["cuofen_time"]);
						}
						catch { }
						// Turns each line of the user pattern into a regex: XXX becomes a lazy
						// wildcard, spaces become \s and carriage returns are removed. For
						// example, "发往 XXX" becomes "发往\s.+?".
						cuofen_model = cuofen_model.Replace("XXX", ".+?");
						cuofen_model = cuofen_model.Replace(" ", @"\s");
						cuofen_model = cuofen_model.Replace("\r", "");

						string[] cuofen_modelArr = cuofen_model.Split('\n');
						//正则替换
						string jsonInfoStrRe = jsonInfoStr.Replace(" ", "");
                        JObject resultSum = new JObject();
						Dictionary<string, int> keyCount = new Dictionary<string, int>();
						string cuofenMsg;
						// With an empty misroute pattern this whole check is skipped, and
						// cuofen_info keeps the NULL from the reset.
						if (!cuofen_model.Equals(""))
						{
							for (int j = 0; j < cuofen_modelArr.Length; j++)
							{
								foreach (string info2 in infoArr)
								{
									MatchCollection mch = Regex.Matches(info2, cuofen_modelArr[j]);

									string time = info2.Split('|')[0];
									// Everything before the first '|' must parse as a date. A
									// FormatException goes to the outer catch, which abandons the
									// whole scan before any statement is executed.
									DateTime t1 = Convert.ToDateTime(time);
									foreach (Match item in mch)
									{
										// Counts each distinct matched text, with matches from all
										// pattern lines sharing one dictionary. A repeat within
										// cuofen_time minutes of any recorded time for that text
										// is ignored. With 20 minutes and hits at 10:00, 10:15 and
										// 11:00, the 10:15 hit is dropped (15 minutes) and the
										// 11:00 hit is counted (60 minutes), giving 2.
										string key = item.Value;
										if (resultSum[key] != null)
										{
											//如果已经包含
											JArray raw = (JArray)resultSum[key];
											bool isBreak = false;
											foreach (string jarrItem in raw)
											{
												DateTime t2 = Convert.ToDateTime(jarrItem);
												double timeCC = t1.Subtract(t2).TotalMinutes;
												if (timeCC < 0) timeCC *= -1;
												if (timeCC <= cuofen_time)
												{
													isBreak = true;
													break;
												}
											}
											if (isBreak)
											{
												continue;
											}
											raw.Add(time);
											resultSum[key] = raw;
											keyCount[key]++;

										}
										else
										{
											keyCount.Add(key, 1);
											JArray raw = new JArray();
											raw.Add(time);
											resultSum[key] = raw;
										}
									}
								}
							}

							cuofenMsg = "";
							foreach (KeyValuePair<string, int> scheme in keyCount)
							{
								// A text is reported when its count reaches cuofen_count. Report
								// lines are joined with the literal characters \\n\\n, which
								// btnCuofen turns back into newlines.
								if (scheme.Value >= cuofen_count)
								{
									if (!cuofenMsg.Equals("")) cuofenMsg += @"\\n\\n";
									cuofenMsg += string.Format("{0}  在物流信息中出现{1}次", scheme.Key, scheme.Value);
								}
							}
							if (!cuofenMsg.Equals(""))
							{
								// Counts parcels, not matched texts.
								cuofenCount++;
								sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET cuofen_info = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlText(cuofenMsg), dt.Rows[i]["id"]));
							}
							else
							{
								sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET cuofen_info = null WHERE id = {1};", orderRowInfo["id"], dt.Rows[i]["id"]));
							}
						}

						string delayMsg = "";
                        // Walks the entries from the last index down to 1, comparing entry j with
                        // entry j-1. Gaps are made absolute, so the direction of time in the list
                        // does not change the gap.
                        for (int j = infoArr.Length - 1; j > 0; j--)
						{
							string item = infoArr[j];
							string item2 = infoArr[j-1];
							
							//当前时间
							string res = item.Split('|')[1].Replace(" ", "").Trim();
							DateTime t1 = Convert.ToDateTime(item.Split('|')[0]);

							//上一个时间 相对于上面，是比它久远的过去
							string res2 = item2.Split('|')[1].Replace(" ", "").Trim();
							DateTime t2 = Convert.ToDateTime(item2.Split('|')[0]);
							TimeSpan ts2 = t1.Subtract(t2);
							double timeDelay = ts2.TotalHours;
							if (timeDelay < 0) timeDelay *= -1;

							// When entry j+1 exists, the gap between entries j-1 and j+1 is also
							// checked, with entry j in the middle. For example, entries at 08:00
							// and at 14:00 the next day give 30 hours.
							if(j + 1 <= infoArr.Length - 1)
                            {
								string item3 = infoArr[j+1];
								string res3 = item3.Split('|')[1].Replace(" ", "").Trim();
								DateTime t3 = Convert.ToDateTime(item3.Split('|')[0]);
								TimeSpan ts3 = t3.Subtract(t2);
								double timeDelay2 = ts3.TotalHours;
								if (timeDelay2 < 0) timeDelay2 *= -1;
								// For the three-entry delivery check, the first pattern is matched
								// against the whole raw entry j+1, where spaces remain, so spaces
								// in the pattern become \s. The second pattern is matched against
								// the space-stripped res2, so spaces are removed from it.
								if (timeDelay2 >= int.Parse((string)schemeObj["delay_paisong_time"]))
								{
									//派送延误
									string modelq = (string)schemeObj["delay_paisong_1model"];
									modelq = modelq.Replace("XXX", ".+?");
									modelq = modelq.Replace("\r", "");
									modelq = modelq.Replace(" ", @"\s");
									string[] modelArrq = modelq.Split('\n');
									Match mq = null;
									for (int k = 0; k < modelArrq.Length; k++)
									{
										mq = Regex.Match(item3, modelArrq[k]);
										if (mq.Length > 0)
										{
											break;
										}
									}
									string modelh = (string)schemeObj["delay_paisong_2model"];
									modelh = modelh.Replace("XXX", ".+?");
									modelh = modelh.Replace("\r", "");
									modelh = modelh.Replace(" ", "");
									string[] modelArrh = modelh.Split('\n');
									Match mh = null;
									for (int k = 0; k < modelArrh.Length; k++)
									{
										mh = Regex.Match(res2, modelArrh[k]);
										if (mh.Length > 0)
										{
											break;
										}
									}
									// Each Match variable holds only the result of the last line
									// tried. A report needs both patterns to match and neither
									// pattern to be empty.
									if (mh.Length > 0 && mq.Length > 0 && !modelq.Equals("") && !modelh.Equals(""))
									{
										if (!delayMsg.Equals("")) delayMsg += @"\\n\\n";
										delayMsg += string.Format("请留意以下三条物流信息，疑似派送延误(物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}\\\\n\\\\n{4}", Math.Round(timeDelay2, 2), schemeObj["delay_paisong_time"], item2, item, item3);
                                    }


								}
								// The three-entry transfer check matches both patterns against
								// space-stripped text (res3 and res2), so spaces are removed from
								// both patterns.
								if (timeDelay2 >= int.Parse((string)schemeObj["delay_zhongzhuan_time"]))
								{
									//中转延误
									string modell = (string)schemeObj["delay_zhongzhuan_1model"];
									modell = modell.Replace("XXX", ".+?");
									modell = modell.Replace(" ", "");
									modell = modell.Replace("\r", "");
									string[] modelArrl = modell.Split('\n');
									Match ml = null;
									for (int k = 0; k < modelArrl.Length; k++)
									{
										ml = Regex.Match(res3, modelArrl[k]);
										if (ml.Length > 0)
										{
											break;
										}
									}
									string modeln = (string)schemeObj["delay_zhongzhuan_2model"];
									modeln = modeln.Replace("XXX", ".+?");
									modeln = modeln.Replace(" ", "");
									modeln = modeln.Replace("\r", "");
									string[] modelArrn = modeln.Split('\n');
									Match mn = null;
									for (int k = 0; k < modelArrn.Length; k++)
									{
										mn = Regex.Match(res2, modelArrn[k]);
										if (mn.Length > 0)
										{
											break;
										}
									}
									if (mn.Length > 0 && ml.Length > 0 && !modell.Equals("") && !modeln.Equals(""))
									{
										if (!delayMsg.Equals("")) delayMsg += @"\\n\\n";
										delayMsg += string.Format("请留意以下三条物流信息，疑似中转延误(第一和第三条信息的物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}\\\\n\\\\n{4}", Math.Round(timeDelay2, 2), schemeObj["delay_zhongzhuan_time"], item2, item, item3);
                                    }
								}
							}
							
							//检查本次两单之间的延误
							if (timeDelay >= int.Parse((string)schemeObj["delay_stop_time"]))
							{
								if (item.IndexOf("暂存") != -1 || item.IndexOf("代收") != -1 || item.IndexOf("签收") != -1 || item2.IndexOf("签收") != -1)
								{
									continue;
								}
								if (!delayMsg.Equals("")) delayMsg += @"\\n\\n";
								delayMsg += string.Format("疑似超时延误（物流时间间隔{0}小时，超过您设定的{1}小时）\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(timeDelay, 2), schemeObj["delay_stop_time"], item2, item);
							}
							else
							{
								// The two-entry delivery and transfer checks run only for gaps
								// below the stop threshold, so one gap is reported at most once.
								if (timeDelay >= int.Parse((string)schemeObj["delay_paisong_time"]))
								{
									//派送延误
									string modelq = (string)schemeObj["delay_paisong_1model"];
									modelq = modelq.Replace("XXX", ".+?");
									modelq = modelq.Replace("\r", "");
									modelq = modelq.Replace(" ", "");
									string[] modelArrq = modelq.Split('\n');
									Match mq = null;
									for (int k = 0; k < modelArrq.Length; k++)
									{
										mq = Regex.Match(res, modelArrq[k]);
										if (mq.Length > 0)
										{
											break;
										}
									}
									string modelh = (string)schemeObj["delay_paisong_2model"];
									modelh = modelh.Replace("XXX", ".+?");
									modelh = modelh.Replace("\r", "");
									modelh = modelh.Replace(" ", "");
									string[] modelArrh = modelh.Split('\n');
									Match mh = null;
									for (int k = 0; k < modelArrh.Length; k++)
									{
										mh = Regex.Match(res2, modelArrh[k]);
										if (mh.Length > 0)
										{
											break;
										}
									}
									if (mh.Length > 0 && mq.Length > 0 && !modelq.Equals("") && !modelh.Equals(""))
									{
										if (!delayMsg.Equals("")) delayMsg += @"\\n\\n";
										delayMsg += string.Format("疑似派送延误(物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(timeDelay, 2), schemeObj["delay_paisong_time"], item2, item);
                                    }
								}
								if (timeDelay >= int.Parse((string)schemeObj["delay_zhongzhuan_time"]))
								{
									//中转延误
									string modell = (string)schemeObj["delay_zhongzhuan_1model"];
									modell = modell.Replace("XXX", ".+?");
									modell = modell.Replace(" ", "");
									modell = modell.Replace("\r", "");
									string[] modelArrl = modell.Split('\n');
									Match ml = null;
									for (int k = 0; k < modelArrl.Length; k++)
									{
										ml = Regex.Match(res, modelArrl[k]);
										if (ml.Length > 0)
										{
											break;
										}
									}
									string modeln = (string)schemeObj["delay_zhongzhuan_2model"];
									modeln = modeln.Replace("XXX", ".+?");
									modeln = modeln.Replace(" ", "");
									modeln = modeln.Replace("\r", "");
									string[] modelArrn = modeln.Split('\n');
									Match mn = null;
									for (int k = 0; k < modelArrn.Length; k++)
									{
										mn = Regex.Match(res2, modelArrn[k]);
										if (mn.Length > 0)
										{
											break;
										}
									}
									if (mn.Length > 0 && ml.Length > 0 && !modell.Equals("") && !modeln.Equals(""))
									{
										if (!delayMsg.Equals("")) delayMsg += @"\\n\\n";
										delayMsg += string.Format("疑似中转延误(第一和第三条信息的物流时间间隔{0}小时，超过您设定的{1}小时)\\\\n\\\\n{2}\\\\n\\\\n{3}", Math.Round(timeDelay, 2), schemeObj["delay_zhongzhuan_time"], item2, item);
                                    }
								}
							}
						}
						// delayCount counts parcels that have at least one delay message.
						if (!delayMsg.Equals(""))
						{
							delayCount++;
							sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET delay_info = '{1}' WHERE id = {2};", orderRowInfo["id"], sqlText(delayMsg), dt.Rows[i]["id"]));
						}
						else
						{
							sqlArr.Add(string.Format(@"UPDATE 'task_item_{0}' SET delay_info = null WHERE id = {1};", orderRowInfo["id"], dt.Rows[i]["id"]));
						}
					}
				}
				// Every queued statement, resets first, runs in one ExecuteSqlTran call at the
				// end. The summary appears while the background reload is still running.
				SQLite.ExecuteSqlTran(sqlArr);
				tableInit();
				MessageBox.Show(string.Format("共找到【延误件{0}个】，【错分件{1}个】，结果仅供参考，谨慎判断", delayCount, cuofenCount), "提示");
			}
			catch (Exception ex)
			{
				// Any exception abandons the scan before the ExecuteSqlTran call, so none of the
				// queued statements runs.
				Console.WriteLine(ex);
				MessageBox.Show("计算出现错误，请重试", "提示");
			}
		}

		/// <summary>
		/// 查看延误信息
		/// </summary>
		private void btnYanwu(object sender, RoutedEventArgs e)
		{
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			if (row["delay_info"] == null || row["delay_info"].ToString().Equals(""))
			{
				MessageBox.Show("该条没有延误信息", "提示");
				return;
			}
			// The stored text uses the literal sequence \\n for line breaks, and this turns each
			// one back into a newline.
			string info = row["delay_info"].ToString().Replace(@"\\n", "\n");
			new OrderMessage("延误信息", string.Format("快递公司：{0}   单号：{1}\n\n==== 物流延误件判断信息 ====\n\n{2}\n\n==== 以下为完整物流信息 ====\n\n{3}", row["company"], row["order_number"], info, row["info"])).ShowDialog();
		}

		/// <summary>
		/// 查看错分信息
		/// </summary>
		private void btnCuofen(object sender, RoutedEventArgs e)
		{
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			if (row["cuofen_info"] == null || row["cuofen_info"].ToString().Equals(""))
			{
				MessageBox.Show("该条没有错分信息", "提示");
				return;
			}
			string info = row["cuofen_info"].ToString().Replace(@"\\n", "\n");
			new OrderMessage("错分信息", string.Format("快递公司：{0}   单号：{1}\n\n==== 物流错分件判断信息 ====\n\n{2}\n\n==== 以下为完整物流信息 ====\n\n{3}", row["company"], row["order_number"], info, row["info"])).ShowDialog();
		}

		/// <summary>
		/// 复制单号
		/// </summary>
		private void btnCopy(object sender, RoutedEventArgs e)
		{
			if (dataGrid.SelectedItem == null) return;
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			var order = row["order_number"].ToString();
			Clipboard.SetDataObject(order);
			MessageBox.Show("单号 " + order + " 已复制", "提示");
		}

		/// <summary>
		/// 复制当前页的所有单号
		/// </summary>
		private void btnCopyNowAll(object sender, RoutedEventArgs e)
		{
			DataTable dt = viewDtArr[tabControl.SelectedIndex];
			string order = "";
			foreach (DataRow row in dt.Rows)
			{
				// Writes one number per line, with a newline after the last one too.
				order += row["order_number"]?.ToString() + "\n";
			}

			Clipboard.SetDataObject(order);
			MessageBox.Show(string.Format("当前页单号已复制，共{0}条", dt.Rows.Count), "提示");
		}

		/// <summary>
		/// 复制当前任务的所有单号
		/// </summary>
		private void btnCopyAll(object sender, RoutedEventArgs e)
		{
			// Copies the task's stored order_text unchanged. The count shown comes from the task
			// row, not from the grid.
			string order = orderRowInfo["order_text"].ToString();
			Clipboard.SetDataObject(order);
			MessageBox.Show(string.Format("所有单号已复制，共{0}条", orderRowInfo["count"]), "提示");
		}

		/// <summary>
		/// 物流类型筛选
		/// </summary>
		private void Button_Click_wuliu(object sender, RoutedEventArgs e)
		{
			WuliuType window = new WuliuType(orderRowInfo["company"].ToString());
			window.ShowDialog();
			if (!window.isOK) return;
			// After the dialog confirms, Tool.wuliuReSet is called with the task's company and id,
			// and then all tabs are reloaded.
			Tool.wuliuReSet(orderRowInfo["company"].ToString(), orderRowInfo["id"].ToString());
			tableInit();
		}

		//批量查询
		private void queryOrderMoreKey(object sender, RoutedEventArgs e)
		{
			MoreKeyQuery window = new MoreKeyQuery();
			window.ShowDialog();
			if (!window.isOK) return;
			string sqlAddWhere = "";
			// Empty lines are skipped. Each remaining key matches number, company, tracking text
			// or remark, and all conditions are joined with OR. If every line is empty, nothing
			// is searched.
			string[] keyArr = window.keyStr.Replace("\r", "").Split('\n');
			foreach (string key in keyArr)
			{
				if (key.Equals(""))
				{
					continue;
				}
				if (!sqlAddWhere.Equals(""))
				{
					sqlAddWhere += " OR ";
				}
				sqlAddWhere += "order_number LIKE '%" + sqlText(key) + "%' OR company LIKE '%" + sqlText(key) + "%' OR info LIKE '%" + sqlText(key) + "%' OR remark LIKE '%" + sqlText(key) + "%'";
			}
			if (sqlAddWhere.Equals("")) return;
			string sql = string.Format("SELECT * FROM task_item_{0} WHERE {1} ORDER BY id ASC;", orderRowInfo["id"], sqlAddWhere);
			DataTable dt = SQLite.GetDataTable(sql);
			dt = tableCom(dt);
			// These results ignore queryKey, so the next reload replaces tab 8 with a search built
			// from queryKey.
			viewDtArr[8] = dt;
			((TabItem)tabControl.Items.GetItemAt(8)).Header = "查找 " + viewDtArr[8].Rows.Count.ToString();
			dataGrid.ItemsSource = viewDtArr[8].DefaultView;
			tabControl.SelectedIndex = 8;
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			DataRowView selectedRecord = (DataRowView)dataGrid.SelectedItem;
			if (selectedRecord == null)
			{
				dataGridMenu.Visibility = Visibility.Collapsed;
				return;
			}
			Console.WriteLine(selectedRecord.Row.ToString());
		}

		private void dataGridMenu_Opened(object sender, RoutedEventArgs e)
		{
			DataRowView selectedRecord = (DataRowView)dataGrid.SelectedItem;
			if (selectedRecord == null)
			{
				// Selecting row 0 gives the menu handlers a row when the user right-clicks without
				// selecting one.
				dataGrid.SelectedIndex = 0;
			}
		}

		private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			DataRowView selectedRecord = (DataRowView)dataGrid.SelectedItem;
			if (selectedRecord == null)
			{
				dataGrid.SelectedIndex = 0;
			}
			// On an empty tab nothing can be selected, so nothing opens.
			if (dataGrid.SelectedItem == null) return;
			// Shows the same dialog as the 查看物流信息 menu item.
			DataRow row = (dataGrid.SelectedItem as DataRowView).Row;
			new OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();
		}

		private void dayTime_Click(object sender, RoutedEventArgs e)
		{
			dayTimeEvent();
		}

		/// <summary>
		/// Rewrites time_com and new_time_to_now in every tab's table. "50小时" becomes "2天2小时" when
		/// checked, and 2*24+2 gives back "50小时" when unchecked. The forward step only works on
		/// values in plain hours form, so it relies on calls alternating with the checkbox state,
		/// which fresh tables from a reload satisfy.
		/// </summary>
		private void dayTimeEvent()
		{
			//勾选时转换成以天为单位
			if (dayTimeCheckBox.IsChecked.Value)
			{
				foreach (DataTable dt in viewDtArr)
				{
					for (int i = 0; i < dt.Rows.Count; i++)
					{
						string time_com = dt.Rows[i]["time_com"].ToString();
						string new_time_to_now = dt.Rows[i]["new_time_to_now"].ToString();
						if (time_com.Contains("小时"))
						{
							int hours = Convert.ToInt32(time_com.Replace("小时", ""));
							int ct = hours / 24;
							int mod = hours % 24;
							time_com = string.Format("{0}天{1}小时", ct, mod);
						}
						if (new_time_to_now.Contains("小时"))
						{
							int hours = Convert.ToInt32(new_time_to_now.Replace("小时", ""));
							int ct = hours / 24;
							int mod = hours % 24;
							new_time_to_now = string.Format("{0}天{1}小时", ct, mod);
						}
						// Values that match neither format are written back unchanged.
						dt.Rows[i]["time_com"] = time_com;
						dt.Rows[i]["new_time_to_now"] = new_time_to_now;
					}
				}
			}
			else
			{
				foreach (DataTable dt in viewDtArr)
				{
					for (int i = 0; i < dt.Rows.Count; i++)
					{
						string time_com = dt.Rows[i]["time_com"].ToString();
						string new_time_to_now = dt.Rows[i]["new_time_to_now"].ToString();
						if (time_com.Contains("天") && time_com.Contains("小时"))
						{
							int day = Convert.ToInt32(time_com.Split('天')[0]);
							int hours = Convert.ToInt32(time_com.Split('天')[1].Replace("小时", ""));
							int hours_sum = day * 24 + hours;
							time_com = string.Format("{0}小时", hours_sum);
						}
						if (new_time_to_now.Contains("天") && new_time_to_now.Contains("小时"))
						{
							int day = Convert.ToInt32(new_time_to_now.Split('天')[0]);
							int hours = Convert.ToInt32(new_time_to_now.Split('天')[1].Replace("小时", ""));
							int hours_sum = day * 24 + hours;
							new_time_to_now = string.Format("{0}小时", hours_sum);
						}
						dt.Rows[i]["time_com"] = time_com;
						dt.Rows[i]["new_time_to_now"] = new_time_to_now;
					}
				}
			}
		}
	}
}
