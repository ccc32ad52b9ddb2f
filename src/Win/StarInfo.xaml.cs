/*
 * Shows the saved (starred) shipments from the task_star table in seven tabs, six filtered views
 * plus a search tab, and lets the user act on the selected row. tableInit shows a loading overlay
 * and starts a worker thread that runs tableInitTask; the worker builds one DataTable per tab into
 * viewDtArr and passes tab headers and the grid source to the UI through Dispatcher.Invoke. Tab
 * switches, exports and bulk remarks all index viewDtArr by the tab control's selected position,
 * so list order and tab order must agree. Edits and deletes write to SQLite with quotes escaped by
 * sqlText and then reload everything through tableInit.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaRen.API;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// StarInfo.xaml 的交互逻辑
    /// </summary>
    public partial class StarInfo : Window
    {

        /// <summary>
        /// Set to true only by UpdateWuliu, just before the window closes, so the opener can read
        /// it afterwards.
        /// </summary>
        public bool needUpdate = false;

        /// <summary>
        /// One table per tab, in tabArr order; index 6 is the search tab. tableInitTask replaces
        /// the whole list on every reload, and the search handlers overwrite slot 6 directly.
        /// </summary>
        private List<DataTable> viewDtArr = new List<DataTable>();

        public StarInfo(DataTable order)
        {
            InitializeComponent();
            dataGrid.AutoGenerateColumns = false;
            dataGrid.LoadingRow += new EventHandler<DataGridRowEventArgs>(dataGrid_LoadingRow);

            // This count comes from the table passed in; the reload started on the next line
            // overwrites it with the count of the "全部" query.
            orderInfo.Content = string.Format("收藏条数：共{0}条", order.Rows.Count);
            tableInit();

        }

        /// <summary>
        /// Runs on the worker thread from tableInit, so every UI change here goes through
        /// Dispatcher.Invoke.
        /// </summary>
        public void tableInitTask()
        {
            viewDtArr = new List<DataTable>();

            // Positions must match the tab items in the XAML; the last entry is the search tab
            // that other handlers address as index 6.
            string[] tabArr = new string[] { "全部", "无物流", "运输中", "代收", "已签收", "异常件", "查找" };

            int index = 0;
            int total = 0;

            foreach (string tab in tabArr)
            {
                DataTable dt;
                switch (tab)
                {
                    // total comes from the unfiltered query, so the status line counts every
                    // starred row whichever tab is open.
                    case "全部": dt = SQLite.GetDataTable("SELECT * FROM task_star ORDER BY id DESC;"); total = dt.Rows.Count; break;
                    case "查找":
                        // With no key the search tab gets an empty table with no columns; tableCom
                        // still adds firstInfo and its loop does nothing.
                        if (!(queryKey.Equals("")))
                            dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_star WHERE order_number LIKE '%{0}%' OR company LIKE '%{0}%' OR info LIKE '%{0}%' OR remark LIKE '%{0}%' ORDER BY id DESC;", sqlText(queryKey)));
                        else dt = new DataTable(); break;
                    // The tab name is matched as a substring of type, so a row whose type contains
                    // several tab names shows up in each of those tabs.
                    default: dt = SQLite.GetDataTable(string.Format("SELECT * FROM task_star WHERE type LIKE '%{0}%' ORDER BY id DESC;", tab)); break;
                }
                dt = tableCom(dt);
                viewDtArr.Add(dt);
                // Invoke blocks until the UI thread has run the delegate, so the captured index
                // and dt are still this iteration's values.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    ((TabItem)tabControl.Items.GetItemAt(index)).Header = tab + " " + dt.Rows.Count.ToString();
                }));
                index++;
            }

            this.Dispatcher.Invoke(new Action(delegate
            {
                // SelectedIndex is -1 when no tab is selected, so the first tab is shown.
                int tabIndex = tabControl.SelectedIndex;
                if (tabIndex < 0) tabIndex = 0;
                orderInfo.Content = string.Format("收藏条数：共{0}条", total);
                dataGrid.ItemsSource = viewDtArr[tabIndex].DefaultView;
                this.loaddingGrid.Visibility = Visibility.Hidden;
                this.mainGrid.Visibility = Visibility.Visible;
            }));
        }

        /// <summary>
        /// Adds a firstInfo column holding the text before the first '\n' of info, e.g. "Signed\nIn
        /// transit" gives "Signed"; info with no newline is copied whole. It changes the table
        /// passed in and returns it, and because the column name is fixed it can run only once per
        /// table.
        /// </summary>
        public DataTable tableCom(DataTable table)
        {
            table.Columns.Add("firstInfo", System.Type.GetType("System.String"));
            for (int i = 0; i < table.Rows.Count; i++)
            {
                string info = table.Rows[i]["info"].ToString();
                string[] infoArr = info.Split('\n');
                string _info = infoArr[0];
                table.Rows[i]["firstInfo"] = _info;
            }
            return table;
        }

        /// <summary>
        /// Each call starts a new worker; the worker later hides the overlay and shows mainGrid
        /// again.
        /// </summary>
        public void tableInit()
        {
            this.loaddingGrid.Visibility = Visibility.Visible;
            this.mainGrid.Visibility = Visibility.Collapsed;
            Thread thread = new Thread(new ThreadStart(tableInitTask));
            thread.Start();
        }

        /// <summary>
        /// Shows the preloaded table for the newly selected tab without querying again.
        /// </summary>
        public void changeTabel(object sender, EventArgs e)
        {
            dataGrid.ItemsSource = viewDtArr[tabControl.SelectedIndex].DefaultView;
        }

        public void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row headers are 1-based, so the first row shows 1.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        private void btnInfo(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;

            // Shows the full multi-line info, not just the firstInfo line shown in the grid.
            new OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Exports the whole table of the current tab, including the added firstInfo column.
            new OutExcel(viewDtArr[tabControl.SelectedIndex], true).ShowDialog();
        }

        private void btnRemakr(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;

            OrderRemake orderRemake = new OrderRemake();
            // Pre-fills the dialog with the existing remark so it can be edited rather than
            // retyped.
            orderRemake.remarkText.Text = row["remark"].ToString();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK) return;

            // Quotes in the remark are doubled by sqlText; id goes in unquoted as a number.
            SQLite.ExecuteSql(string.Format("UPDATE 'task_star' SET remark = '{0}' WHERE id = {1};", sqlText(orderRemake.remarkStr), row["id"]));

            MessageBox.Show("备注添加成功", "提示");
            tableInit();
        }

        private void btnBaidu(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;

            // The search text is the shipment number followed straight by the company name and
            // "快递".
            Tool.openExplore(string.Format("https://www.baidu.com/s?ie=utf-8&f=8&rsv_bp=1&ch=1&wd={0}{1}快递", row["order_number"],row["company"]));
        }
        private void btnStar(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            // Deletes by order_number, so every starred row with that number is removed, not only
            // the selected one.
            SQLite.ExecuteSql(string.Format("DELETE FROM 'task_star' WHERE order_number = '{0}';", sqlText(row["order_number"])));
            try
            {
                // Also clears the star flag in the per-task table whose name is built from
                // task_id; any failure here is ignored so the reload below still runs.
                SQLite.ExecuteSql(string.Format("UPDATE 'task_item_{0}' SET is_star = '0' WHERE order_number = '{1}';", row["task_id"], sqlText(row["order_number"])));
            }
            catch { }
            
            tableInit();
        }

        private void UpdateWuliu(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定更新所有收藏的物流状态？【将消耗剩余次数进行物流状态更新，建议及时清理无效订单】", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {

                // Only order numbers are read; the new task re-queries them all.
                DataTable starDt = SQLite.GetDataTable("select order_number from task_star;");

                string order = "";

                if (starDt.Rows.Count < 1)
                {
                    MessageBox.Show("当前收藏为空", "提示");
                    return;
                }else 
                {
                    for (int i = 0; i < starDt.Rows.Count; i++)
                    {
                        // Builds a newline-joined list with a trailing newline, e.g. two rows give
                        // "A\nB\n".
                        order += starDt.Rows[i]["order_number"]?.ToString() + "\n";
                    }

                    string phone = "无";

                    if (starDt.Columns.Contains("phone_number"))
                    {
                        phone = starDt.Rows[0]["phone_number"].ToString();
                    }

                    // Logs the batch through the API first; if it reports failure its message is
                    // shown and no task row is written.
                    JObject obj = APIUtil.pushSearchOrderLog(starDt.Rows.Count,"智能识别",order,phone);

                    if (!(bool)obj["success"])
                    {
                        MessageBox.Show(obj["message"].ToString(), "提示");
                        return;
                    }

                    // The mark is the MD5 of the user phone, "_" and the current timestamp, which
                    // gives each task a distinct mark.
                    string md5t = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));

                    string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // Queues a new task row holding the newline-separated numbers in order_text
                    // and "等待检查" in complete_time; running it is left to the task queue, as the
                    // message below says.
                    SQLite.ExecuteSql($@"INSERT INTO 'task'('create_time', 'company_code', 'company', 'count',
                                    'rate',  'pay_info',
                                'remark', 'mark','order_text','complete_time','phone_text','user_phone')
                                VALUES ('{time}','auto', '智能识别',{starDt.Rows.Count},
                                '0%' , '作废',
                                '收藏物流更新', '{md5t}','{sqlText(order)}','等待检查',
                                '',
                                '{Common.userPhone}');");

                    MessageBox.Show("更新任务创建成功，已加入查询队列，查询结束后将自动更新", "提示");
                    needUpdate = true;
                    Close();
                }

            }
        }

        private void queryOrder(object sender, RoutedEventArgs e)
        {
            // This filters the tab that is currently open, in memory, and matches the key as
            // plain text. Searching again while on the search tab narrows the previous
            // results. A reload instead rebuilds the search tab with SQL LIKE on the same key.
            queryKey = queryText.Text;
            // An empty key clears the search tab to a table with no rows or columns.
            if (queryKey.Equals(""))
                viewDtArr[6] = new DataTable();
            else
            {
                DataTable nowDt = viewDtArr[tabControl.SelectedIndex];

                DataTable newDt = nowDt.Clone();

                int ini = 0;
                // Escaping makes the key match literally, so "." or "(" are not regex syntax;
                // matching stays case-sensitive.
                string keyPattern = Regex.Escape(queryKey);

                while (ini < nowDt.Rows.Count)
                {
                    // Each field is tried only when the one before it failed, so a row is added at
                    // most once.
                    Match m = Regex.Match(nowDt.Rows[ini]["order_number"].ToString(),
                                   keyPattern);

                    if (m.Length > 0)
                    {
                        // newDt is a Clone of the source schema, so it already has firstInfo and
                        // ItemArray copies the values one-to-one without tableCom.
                        newDt.Rows.Add(nowDt.Rows[ini].ItemArray);
                    }
                    else
                    {
                        m = Regex.Match(nowDt.Rows[ini]["company"].ToString(),
                                 keyPattern);

                        if (m.Length > 0)
                        {
                            newDt.Rows.Add(nowDt.Rows[ini].ItemArray);
                        }
                        else
                        {
                            m = Regex.Match(nowDt.Rows[ini]["info"].ToString(),
                                 keyPattern);

                            if (m.Length > 0)
                            {
                                newDt.Rows.Add(nowDt.Rows[ini].ItemArray);
                            }
                            else
                            {
                                m = Regex.Match(nowDt.Rows[ini]["remark"].ToString(),
                                 keyPattern);

                                if (m.Length > 0)
                                {
                                    newDt.Rows.Add(nowDt.Rows[ini].ItemArray);
                                }
                            }
                        }
                    }


                    ini++;
                }

                viewDtArr[6] = newDt;
            }
            ((TabItem)tabControl.Items.GetItemAt(6)).Header = "查找 " + viewDtArr[6].Rows.Count.ToString();
            // The grid source is set before the tab is switched, so the search results are showing
            // whether or not the tab was already selected.
            dataGrid.ItemsSource = viewDtArr[6].DefaultView;
            tabControl.SelectedIndex = 6;

        }

        private void moreRemark(object sender, RoutedEventArgs e)
        {
            // Asks for one remark and then applies it to every row of the current tab.
            OrderRemake orderRemake = new OrderRemake();
            orderRemake.ShowDialog();
            if (!orderRemake.isOK) return;

            this.loaddingGrid.Visibility = Visibility.Visible;
            this.mainGrid.Visibility = Visibility.Hidden;
            // Taken on the UI thread before the worker starts; the worker uses the ids of these
            // in-memory rows.
            var dt = viewDtArr[tabControl.SelectedIndex];

            Thread thread = new Thread(new ThreadStart(delegate 
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    SQLite.ExecuteSql(string.Format("UPDATE 'task_star' SET remark = '{0}' WHERE id = {1};", sqlText(orderRemake.remarkStr), dt.Rows[i]["id"]));
                }
                // tableInit changes UI elements, so it is called inside Invoke rather than on the
                // worker.
                this.Dispatcher.Invoke(new Action(delegate {
                    MessageBox.Show("备注添加成功", "提示");
                    tableInit();
                }));
                }));
            thread.Start();
        }

        private void queryText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the search box runs the same search as the button; the null arguments
                // are not used there.
                queryOrder(null,null);
            }
        }

        private void btnCopy(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;
            string waybillNos = row["order_number"].ToString();
            // Copies only the shipment number of the selected row.
            Clipboard.SetDataObject(waybillNos);
            MessageBox.Show(string.Format("单号 {0} 已复制", waybillNos), "提示");
        }

        private void queryOrderMoreKey(object sender, RoutedEventArgs e)
        {
            MoreKeyQuery moreKeyQuery = new MoreKeyQuery();
            moreKeyQuery.ShowDialog();
            if (!moreKeyQuery.isOK) return;

            string key = "";
            
            // Carriage returns are stripped so CRLF text splits cleanly, and blank lines are
            // skipped; with no key left nothing is searched. Each key adds four LIKE clauses
            // joined by OR. queryKey is left unchanged, so the next reload replaces these
            // results with the last single-key search.
            string[] keyArr = moreKeyQuery.keyStr.Replace("\r","").Split('\n');

            foreach (string k in keyArr)
            {
                if (k.Equals("")) continue;
                if (!key.Equals("")) key += " OR ";
                key += "order_number LIKE '%" + sqlText(k) + "%' OR company LIKE '%" + sqlText(k) + "%' OR info LIKE '%" + sqlText(k) + "%' OR remark LIKE '%" + sqlText(k) + "%'";

                
            }
            if (key.Equals("")) return;
            key = string.Format("SELECT * FROM task_star WHERE {0} ORDER BY id DESC;", key);
            DataTable dt = SQLite.GetDataTable(key);

            // Gives the multi-key results the same firstInfo column as the other tabs.
            dt = tableCom(dt);
            viewDtArr[6] = dt;
            ((TabItem)tabControl.Items.GetItemAt(6)).Header = "查找 " + viewDtArr[6].Rows.Count.ToString();
            dataGrid.ItemsSource = viewDtArr[6].DefaultView;
            tabControl.SelectedIndex = 6;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv = (DataRowView)dataGrid.SelectedItem;
            // Without a selected row the context menu is hidden instead of acting.
            if (drv == null)
            {//判断是否选中了右键菜单中的数据
                dataGridMenu.Visibility = Visibility.Hidden;//如果未选中数据，则屏蔽右键菜单
                return;
            }
            Console.WriteLine(drv.Row.ToString());
        }

        private void dataGridMenu_Opened(object sender, RoutedEventArgs e)
        {
            DataRowView drv = (DataRowView)dataGrid.SelectedItem;
            if (drv == null)
            {//判断是否选中了右键菜单中的数据
                // Opening the menu with nothing selected selects the first row, so the menu
                // actions have a target.
                dataGrid.SelectedIndex = 0;//如果未选中数据，则默认第一个
            }
        }

        private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView drv = (DataRowView)dataGrid.SelectedItem;
            if (drv == null)
            {//判断是否选中了数据
                // Double-click uses the same fallback to the first row, then opens the same
                // details dialog as btnInfo.
                dataGrid.SelectedIndex = 0;//如果未选中数据，则默认第一个
            }
            if (dataGrid.SelectedItem == null) return;
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;

            new OrderMessage("物流信息", string.Format("快递公司：{0}   单号：{1}\n\n{2}", row["company"], row["order_number"], row["info"])).ShowDialog();

        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal, e.g. O'Brien becomes
        /// O''Brien; a null value returns null, which string.Format writes as empty text.
        /// </summary>
        private static string sqlText(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Last single-key search, set by queryOrder and read by tableInitTask to rebuild the
        /// search tab with SQL LIKE on each reload.
        /// </summary>
        private string queryKey = "";
    }
}
