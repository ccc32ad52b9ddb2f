/*
 * Three WPF dialogs collect input for parcel-tracking query tasks. AddOrder reads the user's quota
 * through APIUtil and can prefill from an existing task row. On submit it cleans and checks the
 * waybill text on the UI thread, rechecks the quota on a worker thread, then returns to the UI
 * thread through the Dispatcher to log the search and write a row into the local SQLite task
 * table. queryTaskName posts a task to a remote service, polls its task list for the matching note
 * and records the result locally. ChongChaSelect shows per-category item counts for one task and
 * returns the picked index, and MoreKeyQuery edits a keyword list kept in config.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolvaRen.API;
using SolvaRen.Util;
namespace SolvaRen.Win
{
    /// <summary>
    /// AddOrder.xaml 的交互逻辑
    /// </summary>
    public partial class AddOrder : Window
    {
        /// <summary>
        /// Kept up to date by order_TextChanged as the number of lines in the waybill box. The
        /// submit thread compares it with the 10000 cap and with the user's available count.
        /// </summary>
        public int orderCount = 0;
        /// <summary>
        /// Shared between the submit handler, its worker thread and queryTaskName. note holds the
        /// MD5 marker that is stored as the task's mark and used to find the task in the remote
        /// list.
        /// </summary>
        public string note, companyVal, phoneStr, orderStr;
        public string alistate = "0";
        /// <summary>
        /// Null when creating a new task. When it is set, the window edits an existing task row,
        /// and that row's id is deleted before the new row is inserted.
        /// </summary>
        DataRow dataRow;

        public AddOrder(DataRow dataRow)
        {
            this.dataRow = dataRow;
            InitializeComponent();

            int isVip = 0;
            // getUserInfo refreshes APIUtil.userInfo, so it must run before userInfo is read on
            // the next line.
            APIUtil.getUserInfo();
            JObject user = APIUtil.userInfo;
            // Every vip type name other than the plain-user one counts as a member. isVip is later
            // written into the is_vip column.
            if (user["vipType"]["name"].ToString().Equals("普通用户"))
            {
                vipLabel.Content = string.Format("您还不是会员，今日剩余{0}条", user["availableCount"]);
            }
            else
            {
                isVip = 1;
                vipLabel.Content = string.Format("{0}（{1}期内有效），今日剩余{2}条", user["vipType"]["name"], user["vipTime"], user["availableCount"]);
                VipLink.Visibility = Visibility.Collapsed;
            }
            if (this.dataRow != null)
            {
                phone.Text = this.dataRow["phone_text"].ToString();
                order.Text = this.dataRow["order_text"].ToString();
                // company_index is stored as text and parsed back into a combo index. A
                // non-numeric value makes int.Parse throw here.
                company.SelectedIndex = int.Parse(this.dataRow["company_index"].ToString());
                ps.Text = this.dataRow["remark"].ToString();
                MessageBox.Show(this.dataRow["system_text"].ToString(), "提示");
            }

            // Each failed check below restores mainGrid and hides the loading grid before
            // returning, so the form is usable again.
            sub.Click += delegate (object s, RoutedEventArgs e)
            {
                loaddingGrid.Visibility = Visibility.Visible;
                mainGrid.Visibility = Visibility.Collapsed;

                orderStr = order.Text;
                // Strips ASCII and full-width quotes, spaces, commas, full stops, brackets and
                // hyphens but keeps line breaks, so each waybill stays on its own line. For
                // example, "SF 123-456" becomes "SF123456".
                orderStr = orderStr.Replace("\"", "");
                orderStr = orderStr.Replace("'", "");
                orderStr = orderStr.Replace(" ", "");
                orderStr = orderStr.Replace("“", "");
                orderStr = orderStr.Replace("”", "");
                orderStr = orderStr.Replace("‘", "");
                orderStr = orderStr.Replace("’", "");
                orderStr = orderStr.Replace("，", "");
                orderStr = orderStr.Replace("。", "");
                orderStr = orderStr.Replace("！", "");
                orderStr = orderStr.Replace("《", "");
                orderStr = orderStr.Replace("》", "");
                orderStr = orderStr.Replace("<", "");
                orderStr = orderStr.Replace(">", "");
                orderStr = orderStr.Replace("(", "");
                orderStr = orderStr.Replace(")", "");
                orderStr = orderStr.Replace("-", "");
                orderStr = orderStr.Replace("（", "");
                orderStr = orderStr.Replace("）", "");
                // Writing the cleaned text back raises order_TextChanged, which recounts
                // orderCount from the cleaned lines before the thread reads it.
                order.Text = orderStr;

                if (company.SelectedItem == null)
                {
                    MessageBox.Show("请选择快递公司", "提示");
                    loaddingGrid.Visibility = Visibility.Collapsed;
                    mainGrid.Visibility = Visibility.Visible;
                    return;
                }
                companyVal = (company.SelectedItem as ComboBoxItem).Tag.ToString();
                // Only these three company tags need the last four digits of the sender's phone.
                // Other companies may leave the field empty.
                if (companyVal.Equals("shunfeng") || companyVal.Equals("zhongtong") || companyVal.Equals("fengwang"))
                {
                    if (phone.Text.Equals(""))
                    {
                        MessageBox.Show("请填写发件人号码后四位", "提示");
                        loaddingGrid.Visibility = Visibility.Collapsed;
                        mainGrid.Visibility = Visibility.Visible;
                        return;
                    }
                }
                if (orderStr.Equals(""))
                {
                    MessageBox.Show("请输入快递单号", "提示");
                    loaddingGrid.Visibility = Visibility.Collapsed;
                    mainGrid.Visibility = Visibility.Visible;
                    return;
                }
                phoneStr = phone.Text;
                orderStr = order.Text;

                // The quota is fetched again inside the thread, so the check uses the current
                // availableCount rather than the value shown when the window opened.
                Thread thread = new Thread(delegate ()
                {
                    APIUtil.getUserInfo();
                    user = APIUtil.userInfo;

                    if (orderCount > 10000)
                    {
                        MessageBox.Show("单次查询不能大于1万条", "提示");
                        this.Dispatcher.Invoke(delegate ()
                        {
                            loaddingGrid.Visibility = Visibility.Collapsed;
                            mainGrid.Visibility = Visibility.Visible;
                        });
                        return;
                    }
                    // When the remaining count is smaller than the number of lines, this window
                    // closes and VipMenu is offered, but only if its isOK flag is set.
                    if (int.Parse(user["availableCount"].ToString()) < orderCount)
                    {
                        this.Dispatcher.Invoke(delegate ()
                        {
                            MessageBox.Show("您的可用次数已经不足，快去充值会员享用无限制查询吧！", "提示");
                            Close();
                            VipMenu vip = new VipMenu();
                            if (vip.isOK) vip.ShowDialog();
                        });
                        this.Dispatcher.Invoke(delegate ()
                        {
                            loaddingGrid.Visibility = Visibility.Collapsed;
                            mainGrid.Visibility = Visibility.Visible;
                        });
                        return;
                    }

                    // Carriage returns are removed before splitting on '\n', so both CRLF and LF
                    // input split into clean lines. Blank lines are dropped and each kept line is
                    // trimmed.
                    string[] strList = orderStr.Replace("\r", "").Split('\n');
                    List<string> tmpStrList = new List<string>();
                    foreach (string str in strList)
                    {
                        if (!str.Trim().Equals(""))
                        {
                            tmpStrList.Add(str.Trim());
                        }
                    }
                    // Purge takes the list by ref, so the emptiness check must come after it.
                    Tool.Purge(ref tmpStrList);
                    if (tmpStrList.Count < 1)
                    {
                        MessageBox.Show("请正确填写运单号", "提示");
                        this.Dispatcher.Invoke(delegate ()
                        {
                            loaddingGrid.Visibility = Visibility.Collapsed;
                            mainGrid.Visibility = Visibility.Visible;
                        });
                        return;
                    }
                    // Rebuilds the text as one waybill per line, each followed by '\n'. For
                    // example, ["A","B"] becomes "A\nB\n".
                    orderStr = "";
                    foreach (string str in tmpStrList)
                    {
                        orderStr += str + "\n";
                    }
                    // The rest runs on the UI thread because it reads the combo box and ps and
                    // updates and closes the window.
                    this.Dispatcher.Invoke(delegate ()
                    {
                        order.Text = orderStr;
                        // A false success flag from the search log stops the task from being
                        // created and shows the server's message instead.
                        JObject jo = APIUtil.pushSearchOrderLog(orderCount, (company.SelectedItem as ComboBoxItem).Content.ToString(), orderStr, phoneStr);
                        if (!(bool)jo["success"])
                        {
                            loaddingGrid.Visibility = Visibility.Collapsed;
                            mainGrid.Visibility = Visibility.Visible;
                            MessageBox.Show(jo["message"].ToString(), "提示");
                            return;
                        }
                        if (this.dataRow != null)
                        {
                            // When editing, the old row is removed first so that the insert below
                            // takes its place rather than adding a copy.
                            SQLite.ExecuteSql(string.Format("DELETE FROM task WHERE id = {0};", dataRow["id"]));
                        }
                        // note is the MD5 of the user phone joined to a timestamp. It gives each
                        // submitted task its own mark value.
                        note = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));
                        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // The new row starts at rate 0% with a waiting placeholder as
                        // complete_time, and the waybill text is uppercased. Single quotes in the
                        // remark and phone are doubled so they stay inside their SQL string
                        // literals.
                        SQLite.ExecuteSql(string.Format(@"INSERT INTO 'task'('create_time', 'company_code', 'company', 'count',
                                     'rate', 'pay_info',
                                    'remark', 'mark','order_text','complete_time','phone_text',
                                    'company_index','pay_index','count','user_phone','is_vip')
                                    VALUES ('{0}','{1}', '{2}',
                                    {3}, '0%' , '作废',
                                    '{4}', '{5}','{6}','等待检查','{7}',
                                    {8},0,{9},'{10}',{11});",
                            now, companyVal, (company.SelectedItem as ComboBoxItem).Content,
                            orderCount, ps.Text.Replace("'", "''"), note, orderStr.ToUpper(), phoneStr.Replace("'", "''"), company.SelectedIndex, tmpStrList.Count, Common.userPhone, isVip));

                        MessageBox.Show("任务创建成功，已加入查询队列", "提示");
                        loaddingGrid.Visibility = Visibility.Collapsed;
                        mainGrid.Visibility = Visibility.Visible;
                        Close();
                    });
                });
                thread.Start();
            };

        }

        /// <summary>
        /// Counts lines split on '\n' and does not count a trailing empty piece. For example,
        /// "A\n\nB\n" splits into ["A","","B",""], giving 4 - 1 = 3, so blank lines in the middle
        /// are still counted.
        /// </summary>
        private void order_TextChanged(object sender, TextChangedEventArgs e)
        {
            string str = order.Text;
            string[] strList = str.Split('\n');
            orderCount = strList.Length;
            if (strList[strList.Length - 1].Equals("")) orderCount--;
            OrderNum.Content = string.Format("已添加 {0} 条数据", orderCount);
        }
        /// <summary>
        /// Opens the membership dialog, but only when its isOK flag is set after construction.
        /// </summary>
        public void hyperlinkClick(object sender, System.EventArgs e)
        {
            VipMenu vip = new VipMenu();
            if (vip.isOK) vip.ShowDialog();
        }
        /// <summary>
        /// Runs as a chain of blocking HTTP calls and reports every outcome through the Dispatcher,
        /// so it is written to run off the UI thread.
        /// </summary>
        public void queryTaskName()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("kdgs", companyVal);
            parameters.Add("sfphone", phoneStr);
            parameters.Add("jdyjbm", "");
            parameters.Add("kddhs", orderStr);
            parameters.Add("zffs", "baoyue");
            // A fresh note is generated here. The polling loop below finds the created task only
            // by matching this value.
            note = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));
            parameters.Add("note", note);
            string result = "";
            try
            {
                result = HttpUtil.Post("http://yun.taskhost.example/AddNewTask.aspx", parameters, Common.cookie);
            }
            catch
            {
                this.Dispatcher.Invoke(delegate ()
                {
                    MessageBox.Show("您的网络异常，请重新提交尝试", "提示");
                    loaddingGrid.Visibility = Visibility.Collapsed;
                    mainGrid.Visibility = Visibility.Visible;
                });
                return;
            }
            JObject jo = JObject.Parse(result);
            // A code of 0 in the response is treated as rejection, and its msg is shown to the
            // user.
            if ((int)jo["code"] == 0)
            {
                this.Dispatcher.Invoke(delegate ()
                {
                    MessageBox.Show(jo["msg"].ToString(), "提示");
                    loaddingGrid.Visibility = Visibility.Collapsed;
                    mainGrid.Visibility = Visibility.Visible;
                });
                return;
            }
            // Tries at most five times, with i from 1 to 5, reading page 1 of the remote task list
            // each time with no wait between tries. On the sixth pass it reports failure.
            for (int i = 1; ; i++)
            {
                if (i > 5)
                {
                    this.Dispatcher.Invoke(delegate ()
                    {
                        MessageBox.Show("任务建立失败，请稍后再试", "提示");
                        loaddingGrid.Visibility = Visibility.Collapsed;
                        mainGrid.Visibility = Visibility.Visible;
                    });
                    return;
                }
                parameters = new Dictionary<string, string>();
                parameters.Add("act", "select");
                parameters.Add("pageno", "1");
                string result2 = "";
                try
                {
                    result2 = HttpUtil.Post("http://yun.taskhost.example/TaskList.aspx", parameters, Common.cookie);
                }
                catch
                {
                    this.Dispatcher.Invoke(delegate ()
                    {
                        MessageBox.Show("您的网络异常，请重新提交尝试", "提示");
                        loaddingGrid.Visibility = Visibility.Collapsed;
                        mainGrid.Visibility = Visibility.Visible;
                    });
                    return;
                }
                JObject jo2 = JObject.Parse(result2);
                // Only the task whose note equals the generated marker is used. Its taskname and
                // dhsl count go into the local row.
                foreach (JObject jo1 in jo2["msg"]["list"])
                {
                    string mark = jo1["note"].ToString();
                    if (mark.Equals(note))
                    {
                        string taskName = jo1["taskname"].ToString();

                        Console.WriteLine("任务创建成功");
                        int taskCount = (int)jo1["dhsl"];
                        this.Dispatcher.Invoke(delegate ()
                        {
                            SQLite.ExecuteSql(string.Format(
                                @"INSERT INTO 'task'('create_time','task_name', 'company_code', 'company', 'count',
                                     'rate', 'complete_time', 'pay_info', 'remark', 'mark')
                                    VALUES ('{0}',  '{1}','{2}', '{3}',
                                    {4}, '0%' , '','作废', '{5}', '{6}');",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss").Replace("/", "-"),
                            taskName.Replace("'", "''"), companyVal,
                            (company.SelectedItem as ComboBoxItem).Content, taskCount, ps.Text.Replace("'", "''"), note));
                        });
                        // Raised after the local insert so that code reading needUpdateComTable
                        // knows the task table has changed.
                        Common.needUpdateComTable = true;

                        // After recording the task, a "jiaji" action is posted for it. Only a
                        // network exception is handled, and the response body is not checked.
                        parameters = new Dictionary<string, string>();
                        parameters.Add("act", "jiaji");
                        parameters.Add("taskname", taskName);
                        try
                        {
                            result = HttpUtil.Post("http://yun.taskhost.example/TaskList.aspx", parameters, Common.cookie);
                        }
                        catch
                        {
                            this.Dispatcher.Invoke(delegate ()
                            {
                                MessageBox.Show("您的网络异常，请重新提交尝试", "提示");
                                loaddingGrid.Visibility = Visibility.Collapsed;
                                mainGrid.Visibility = Visibility.Visible;
                            });
                            return;
                        }

                        this.Dispatcher.Invoke(delegate ()
                        {
                            MessageBox.Show("任务创建成功", "提示");
                            loaddingGrid.Visibility = Visibility.Collapsed;
                            mainGrid.Visibility = Visibility.Visible;
                            Close();
                        });
                        return;
                    }
                }
            }
        }
    }
    public partial class ChongChaSelect : Window
    {
        /// <summary>
        /// The caller reads isOK and selectIndex after the dialog closes. selectIndex stays -1
        /// unless a non-empty category was confirmed.
        /// </summary>
        public bool isOK = false;
        public List<int> countList = new List<int>();
        public int selectIndex = -1;
        /// <summary>
        /// Fills countList with nine counts in a fixed order. Each count is paired by index with
        /// typeListBox.Items, so the list box needs at least nine items in the same order.
        /// </summary>
        public ChongChaSelect(string taskId)
        {
            InitializeComponent();
            // taskId is joined into the table name task_item_<taskId>, so each task has its own
            // item table.
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId).ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '无物流'").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count = 1").ToString()));
            // These ranges overlap: a row with info_count = 1 is also counted under < 3 and < 5.
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count < 3").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where info_count < 5").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '运输中'").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '已签收'").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '代收'").ToString()));
            countList.Add(int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where type = '异常件'").ToString()));

            for (int i = 0; i < countList.Count; i++)
            {
                ListBoxItem item = typeListBox.Items[i] as ListBoxItem;
                // Appends " - N条" to each item's existing label, so the shown count always matches
                // the index that Button_Click checks.
                item.Content += string.Format(" - {0}条", countList[i]);
            }
        }

        /// <summary>
        /// Rejects both no selection and a category whose count is zero. Only then does it set isOK
        /// and close.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            selectIndex = typeListBox.SelectedIndex;
            if (selectIndex < 0)
            {
                MessageBox.Show("请选择需要查询的类别", "提示");
                return;
            }
            if (countList[selectIndex] < 1)
            {
                MessageBox.Show("您选择的类别没有可查询订单", "提示");
                return;
            }
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
    public partial class MoreKeyQuery : Window
    {
        /// <summary>
        /// keyStr holds the confirmed text for the caller. It is read only when isOK is true.
        /// </summary>
        public bool isOK = false;
        public string keyStr = "";
        public MoreKeyQuery()
        {
            InitializeComponent();
            // Starts from the last saved MORE_KEY value, so keywords persist between uses.
            keyText.Text = Tool.getConfig("MORE_KEY");
        }

        /// <summary>
        /// Uses the same line count as order_TextChanged: empty text splits into [""] and counts 0,
        /// which is rejected. The text is saved to config before the dialog closes.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string str = keyText.Text;
            string[] strList = str.Split('\n');
            int keyCount = strList.Length;
            if (strList[strList.Length - 1].Equals("")) keyCount--;
            if (keyCount <= 0)
            {
                MessageBox.Show("请正确输入搜索关键词", "提示");
                return;
            }
            Tool.saveConfig("MORE_KEY", keyText.Text);

            isOK = true;
            keyStr = keyText.Text;
            Close();
        }

        /// <summary>
        /// Updates the count inside the brackets of the Label placed just before the text box in
        /// its StackPanel. The box must not be first in the panel, and the label must contain '['
        /// and ']'.
        /// </summary>
        private void returnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string str = textBox.Text;
            string[] strList = str.Split('\n');
            int keyCount = strList.Length;
            if (strList[strList.Length - 1].Equals("")) keyCount--;
            //根据 文本对象 获取所属的父控件id
            StackPanel sp = textBox.Parent as StackPanel;
            int index = sp.Children.IndexOf(textBox);
            Label label = sp.Children[index - 1] as Label;
            string oldValue = label.Content.ToString();
            // Keeps the text before the first '[' and after the first ']'. For example, "Keys[2]
            // lines" with three lines becomes "Keys[3] lines".
            string key = oldValue.Split('[')[0];
            string add = oldValue.Split(']')[1];
            label.Content = string.Format("{0}[{1}]{2}", key, keyCount, add);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
