/*
 * Shows the signed-in user's query tasks in a grid and keeps them moving through a remote query
 * service in the background. The constructor wires the menu buttons and adds any missing columns
 * to old databases. It then loads the grid and starts two polling threads that run until
 * Common.close is set. refreshUI reloads the grid while tasks are running. queryTaskName walks the
 * loaded rows and hands each unfinished task either to MyKuaiDi or to the create, query and
 * speed-up methods, which write results back to SQLite. Every reload goes through init on the UI
 * thread, and the per-row buttons and bulk actions find tasks by id.
 */
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaRen.API;
using SolvaRen.KuaiDi;
using SolvaRen.Util;
using SolvaRen.Win;
using System.IO;

namespace SolvaRen.PageView
{
    public partial class MenuPage : Page
    {
        /// <summary>
        /// Used to switch back to the login page when the logout button is pressed or a session
        /// check fails.
        /// </summary>
        private MainWindow parentWindow = null;
        /// <summary>
        /// The task rows last loaded by init. The UI thread replaces it while queryTaskName reads
        /// it from its own thread.
        /// </summary>
        private DataTable dt = null;
        /// <summary>
        /// Counts the extra reloads still owed after the running-task list empties. refreshUI sets
        /// it to 2 while any task runs and lowers it by one on each idle tick.
        /// </summary>
        private int refreshUIFlag = 0;
        /// <summary>
        /// The schema checks must run before init, because init filters on user_phone, and that
        /// column does not exist in older task tables until it is added here.
        /// </summary>
        public MenuPage(MainWindow parentWindow)
        {
            this.parentWindow = parentWindow;
            InitializeComponent();
            // With auto-generation off, the grid shows only its explicitly defined columns, not
            // one column per field of the task table.
            dataGrid.AutoGenerateColumns = false;
            // Setting needUpdateRate to false makes both polling loops sleep in two-second steps,
            // so no task work runs while logged out.
            outLogin.Click += delegate (object s, RoutedEventArgs e)
            {
                Common.login = false;
                Common.needUpdateRate = false;
                APIUtil.loginOut();
                APIUtil.cookie = null;
                this.parentWindow.changePage("login");
            };
            // A failed user-info check sends the user to login instead. After the modal AddOrder
            // closes, the grid is reloaded so a newly added task appears. AddOrder gets null here,
            // while btn_edit passes an existing row.
            addOrder.Click += delegate (object s, RoutedEventArgs e)
            {
                if (!APIUtil.getUserInfo())
                {
                    this.parentWindow.changePage("login");
                }
                else
                {
                    new AddOrder(null).ShowDialog();
                    init();
                }
            };
            // The UserInfo, VipMenu and VipOrder dialogs are only shown when isOK is true right
            // after construction.
            userInfo.Click += delegate (object s, RoutedEventArgs e)
            {
                UserInfo userWin = new UserInfo();
                if (userWin.isOK)
                    userWin.ShowDialog();
            };
            aboutMe.Click += delegate (object s, RoutedEventArgs e)
            {
                MessageBox.Show("小件侠-快递批量查询助手\n软件版本:" + Tool.getVersion(), "提示");
            };
            vip.Click += delegate (object s, RoutedEventArgs e)
            {
                VipMenu vipWin = new VipMenu();
                if (vipWin.isOK)
                    vipWin.ShowDialog();
            };
            vipOrder.Click += delegate (object s, RoutedEventArgs e)
            {
                VipOrder vipImg = new VipOrder();
                if (vipImg.isOK)
                    vipImg.ShowDialog();
            };
            // With no saved rows in task_star, only a message is shown. Otherwise the list reloads
            // only when StarInfo reports needUpdate.
            myStar.Click += delegate (object s, RoutedEventArgs e)
            {
                DataTable starOrder = SQLite.GetDataTable("SELECT * FROM task_star;");
                if (starOrder.Rows.Count < 1)
                {
                    MessageBox.Show("您还未添加过收藏", "提示");
                }
                else
                {
                    StarInfo starWin = new StarInfo(starOrder);
                    starWin.ShowDialog();
                    if (starWin.needUpdate)
                    {
                        init();
                    }
                }
            };




            // Row headers are filled per row as the grid loads them, through dataGrid_LoadingRow.
            dataGrid.LoadingRow += new EventHandler<DataGridRowEventArgs>(dataGrid_LoadingRow);

            {
                // 兼容旧的计算方式或者老版本数据
                // 为列表添加新的列
                DataTable newDt = SQLite.GetDataTable("SELECT * FROM sqlite_master WHERE name = 'task' AND sql LIKE '%user_phone%';");
                // The column is detected by a LIKE search on the table's CREATE statement in
                // sqlite_master. Any occurrence of the text counts as the column being present,
                // and zero matching rows means the column must be added.
                if (newDt.Rows.Count < 1)
                {
                    Console.WriteLine("旧版本兼容：task表没有user_phone字段，开始准备添加");
                    SQLite.GetSingle("ALTER TABLE task ADD COLUMN user_phone varchar(30);");
                    newDt = SQLite.GetDataTable("SELECT * FROM task ORDER BY id DESC;");
                    foreach (DataRow dataRow in newDt.Rows)
                    {
                        // Existing rows are stamped with the current user's phone so they still
                        // pass init's user_phone filter after the upgrade.
                        SQLite.ExecuteSql(string.Format("UPDATE 'task' SET user_phone='{0}' WHERE id = {1};", sqlText(Common.userPhone), dataRow["id"]));
                    }
                }
                else
                {
                    Console.WriteLine("旧版本兼容：task表已有user_phone字段");
                }

                newDt = SQLite.GetDataTable("SELECT * FROM sqlite_master WHERE name = 'task' AND sql LIKE '%is_vip%';");
                if (newDt.Rows.Count < 1)
                {
                    Console.WriteLine("旧版本兼容：task表没有is_vip字段，开始准备添加");
                    SQLite.GetSingle("ALTER TABLE task ADD COLUMN is_vip integer;");
                    newDt = SQLite.GetDataTable("SELECT * FROM task ORDER BY id DESC;");
                    foreach (DataRow dataRow in newDt.Rows)
                    {
                        // Old rows get is_vip '1'. In queryTaskName, only rows with is_vip '0' can
                        // take the MyKuaiDi branch for the other carriers.
                        SQLite.ExecuteSql(string.Format("UPDATE 'task' SET is_vip='1' WHERE id = {0};", dataRow["id"]));
                    }
                }
                else
                {
                    Console.WriteLine("旧版本兼容：task表已有is_vip字段");
                }

                // Unlike the two task backfills, which run one statement per row, the phone_number
                // backfill collects its UPDATEs and runs them together through ExecuteSqlTran.
                newDt = SQLite.GetDataTable("SELECT * FROM sqlite_master WHERE name = 'task_star' AND sql LIKE '%phone_number%';");
                if (newDt.Rows.Count < 1)
                {
                    Console.WriteLine("旧版本兼容：task_star 表没有 phone_number 字段，开始准备添加");
                    SQLite.GetSingle("ALTER TABLE task_star ADD COLUMN phone_number char(20);");
                    newDt = SQLite.GetDataTable("SELECT * FROM task_star ORDER BY id ASC;");

                    List<string> sqlTranStr = new List<string>();
                    foreach (DataRow dataRow in newDt.Rows)
                    {
                        sqlTranStr.Add(string.Format("UPDATE 'task_star' SET phone_number='0000' WHERE id = {0};", dataRow["id"]));
                    }
                    SQLite.ExecuteSqlTran(sqlTranStr);
                }
                else
                {
                    
                    Console.WriteLine("旧版本兼容：task_star 表已有 phone_number 字段");
                }

                SQLite.createSQLStarTable();
            }


            // Order matters here: the schema is settled, the grid is loaded so dt is set, and only
            // then do the threads that read dt start.
            init();
            // Caps the pool at 16 worker and 16 I/O-completion threads. The two loops below use
            // their own Thread objects, not pool threads.
            ThreadPool.SetMaxThreads(16, 16);

            // Threads created this way are foreground threads by default. Each loop ends only when
            // it sees Common.close.
            Thread updateThread = new Thread(new ThreadStart(queryTaskName));
            updateThread.Start();

            Thread refreshThread = new Thread(new ThreadStart(refreshUI));
            refreshThread.Start();
        }

        /// <summary>
        /// Can be called from any thread. Dispatcher.Invoke runs the reload on the UI thread and
        /// blocks the caller until it finishes.
        /// </summary>
        public void init()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Only the current user's tasks are loaded, newest id first. The grid is rebound
                // to the new table's default view.
                dt = SQLite.GetDataTable("SELECT * FROM task WHERE user_phone = '" + sqlText(Common.userPhone) + "' ORDER BY id DESC;");
                dataGrid.ItemsSource = dt.DefaultView;
            });
        }

        /// <summary>
        /// Polls every 3 seconds while needUpdateRate is set. For example, while runningTaskId
        /// holds any id, every tick reloads the grid and sets the flag to 2. Once the list empties,
        /// the next two ticks still reload (the flag goes 2→1, then 1→0), and after that reloading
        /// stops.
        /// </summary>
        public void refreshUI()
        {
            while (true)
            {
                if (Common.close)
                {
                    return;
                }
                if (!Common.needUpdateRate)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    continue;
                }
                // The running-task list is checked first, so the flag is reset to 2 on every tick
                // that still has work.
                if (Common.runningTaskId.Count != 0)
                {

                    refreshUIFlag = 2;
                    this.Dispatcher.Invoke(() =>
                    {
                        init();
                    });
                }
                else if (refreshUIFlag > 0)
                {
                    // 检查完后继续一次刷新列表，避免没有更新到列表
                    refreshUIFlag--;
                    Console.WriteLine("列表刷新flag次数标记：" + refreshUIFlag.ToString());
                    this.Dispatcher.Invoke(() =>
                    {
                        init();
                    });
                }
                else if (Common.needUpdateComTable)
                {
                    Common.needUpdateComTable = false;
                }

                // Every branch that does not continue ends here, so the loop waits 3 seconds
                // between checks.
                Thread.Sleep(TimeSpan.FromSeconds(3));
            }
        }
        /// <summary>
        /// Runs a pass over the task rows about every 6 seconds, or checks every 2 seconds while
        /// paused, until Common.close is set.
        /// </summary>
        public void queryTaskName()
        {
            while (true)
            {
                if (Common.close)
                {
                    return;
                }

                if (!Common.needUpdateRate)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    continue;
                }

                // Any exception in a pass is caught below, including network failures, JSON parse
                // errors and bad spreadsheet cells. It ends that pass, reloads the grid and waits
                // for the next cycle, so one bad row can stop the rows after it from being handled
                // in that pass.
                try
                {
                    // Each 6-second pass skips finished (100%), failed (出错) and already running
                    // tasks. The four carriers matched by name go to MyKuaiDi. The first is passed
                    // a count of 1, the others their class's onceCount. The pass walks the table
                    // it starts with, since init may replace dt on the UI thread meanwhile.
                    DataTable dt = this.dt;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // The rate column is compared as text, so only the exact string "100%"
                        // counts as finished. newQueryTask writes it as the service's jindu value
                        // plus "%".
                        string rate = dt.Rows[i]["rate"].ToString();
                        if (rate.Equals("100%"))
                        {
                            continue;
                        }
                        string is_quicken = dt.Rows[i]["is_quicken"].ToString();
                        if (is_quicken.Equals("出错"))
                        {
                            continue;
                        }
                        if (Common.runningTaskId.Contains(dt.Rows[i]["id"].ToString()))
                        {
                            continue;
                        }

                        DataRow dataRow = dt.Rows[i];
                        if (dataRow["company"].ToString().Equals("圆通"))
                        {
                            new MyKuaiDi("圆通", dataRow, 1, false);
                        }
                        else if (dataRow["company"].ToString().Equals("中通"))
                        {
                            new MyKuaiDi("中通", dataRow, ZhongTong.onceCount, false);
                        }
                        else if (dataRow["company"].ToString().Equals("申通"))
                        {
                            new MyKuaiDi("申通", dataRow, ShenTong.onceCount, false);
                        }
                        else if (dataRow["company"].ToString().Equals("极兔"))
                        {
                            new MyKuaiDi("极兔", dataRow, JiTu.onceCount, false);
                        }
                        else
                        {
                            // 是否是VIP任务
                            string taskIsVip = "1";
                            try
                            {
                                taskIsVip = dataRow["is_vip"].ToString();
                            }
                            catch (Exception)
                            {
                            }

                            // For the remaining carriers, MyKuaiDi is used only when AliState
                            // returns "1" and the row's is_vip is "0". Every other row goes
                            // through the create, query and speed-up state machine below.
                            if (APIUtil.AliState().Equals("1") && dataRow["is_vip"].ToString().Equals("0"))
                            {
                                new MyKuaiDi(dataRow["company"].ToString(), dataRow, 1, true);
                            }
                            else
                            {
                                // is_quicken moves from "未开始" to "未加速" when creation succeeds,
                                // then to "已加速" when speedTask succeeds. Its value comes from the
                                // snapshot, so a change made during this pass takes effect on the
                                // next pass after init reloads dt.
                                if (is_quicken.Equals("未开始")) // 创建逻辑
                                    newZhuZhuCreateTask(dt.Rows[i]);
                                else // 查询逻辑
                                {
                                    newQueryTask(dt.Rows[i]);
                                    // 加速逻辑
                                    if (is_quicken.Equals("未加速"))
                                        speedTask(dt.Rows[i]);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After a failed pass the grid is reloaded so the next pass starts from fresh
                    // database rows.
                    Console.WriteLine("列表遍历查询中出现错误");
                    Console.WriteLine(ex);
                    // 出错时，刷新页面
                    this.Dispatcher.Invoke(() =>
                    {
                        init();
                    });
                }
                // The 6-second wait follows both the normal and the failed path.
                Thread.Sleep(TimeSpan.FromSeconds(6));
            }
        }


        #region 动态生成的事件
        // 自动为表格生成的列添加从1开始计数
        public void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Headers follow display order, not task id. Because init sorts by id descending,
            // header 1 is the newest task.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        /// <summary>
        /// Submits a task's tracking numbers to the configured service and records the outcome. On
        /// success the service's msg becomes task_name, is_quicken becomes "未加速" and a
        /// task_item_&lt;id&gt; table is filled with one row per number. A code of 0 marks the task
        /// "出错". Network failures and the two message cases checked first leave the row at "未开始",
        /// so the next pass tries again.
        /// </summary>
        public void newZhuZhuCreateTask(DataRow dataRow)
        {
            // 第一次发送时触发创建任务
            #region 创建任务
            Dictionary<string, string> paraCreate = new Dictionary<string, string>();
            paraCreate.Add("appid", Common.ZHUZHUYUN_APPID);
            paraCreate.Add("outerid", Common.ZHUZHUYUN_OUTERID);
            paraCreate.Add("zffs", "jinbi");
            paraCreate.Add("isBackTaskName", "yes");
            paraCreate.Add("kdgs", dataRow["company_code"].ToString());

            // These two company codes send each tracking number paired with the phone_text value,
            // while every other code sends only the numbers.
            if (dataRow["company_code"].ToString().Equals("shunfeng") || dataRow["company_code"].ToString().Equals("fengwang"))
            {
                // 顺丰创建任务方式特别一些
                string[] orders = dataRow["order_text"].ToString().Split('\n');
                string textOrder = "";
                string phoneTail = dataRow["phone_text"].ToString();
                foreach (var item in orders)
                {
                    if (item.Equals(""))
                        continue;
                    // For example, order_text "A\nB\n" with phone_text "1234" gives
                    // "A||1234,B||1234,". Empty lines are skipped.
                    textOrder += item + "||" + phoneTail + ",";
                }
                paraCreate.Add("kddhs", textOrder);
            }
            else
            {
                string allDateStr = dataRow["order_text"].ToString();
                // For example, "A\nB\n" becomes "A,B,". The trailing comma is kept.
                allDateStr = allDateStr.Replace("\n", ",");
                paraCreate.Add("kddhs", allDateStr);
            }

            string createResultStr = "";
            try
            {
                // If the post throws, the method returns with the row unchanged, so the create is
                // retried on a later pass.
                createResultStr = HttpUtil.Post(Tool.getConfig("ZHUZHUYUN_URL") + "/mini/create/", paraCreate, Common.cookie);
            }
            catch
            {
                Console.WriteLine("创建任务出现网络错误");
                return;
            }


            Console.WriteLine("猪猪云金币接口--尝试创建任务：");
            Console.WriteLine(createResultStr);
            // A reply that is not valid JSON throws here, and queryTaskName's catch handles it.
            JObject jsonObj = JObject.Parse(createResultStr);
            if (jsonObj["msg"].ToString().IndexOf("再发布下一批") != -1)
            {
            }
            else if (!(jsonObj["msg"].ToString().IndexOf("错误") == -1))
            {
            }
            else if ((int)jsonObj["code"] == 0)
            {
                // 创建失败，结束任务
                Console.WriteLine(createResultStr);
                // Marking the row "出错" makes queryTaskName skip it from now on and makes it the
                // only kind of row btn_edit will open. The service's message is stored in
                // system_text.
                SQLite.ExecuteSql(string.Format(@"UPDATE 'task' SET is_quicken = '出错',
                                    system_text = '{0}',
                                    complete_time = '请进行编辑查看'
                                    WHERE id = {1};", sqlText(jsonObj["msg"]), dataRow["id"]));
                // 刷新列表
                this.Dispatcher.Invoke(() =>
                {
                    init();
                });
            }
            else
            {
                // 创建成功，初始化
                Console.WriteLine("猪猪云金币接口--任务创建成功，开始更新信息到数据库");
                Console.WriteLine(createResultStr);
                // The service's msg is stored as task_name. newQueryTask, speedTask and delTask
                // later send that name to identify the remote task.
                SQLite.ExecuteSql(string.Format(@"UPDATE 'task' SET  
                                'task_name'='{0}',
                                is_quicken = '未加速',
                                complete_time = '...' WHERE id = {1};", sqlText(jsonObj["msg"]), dataRow["id"]));

                //创建明细表
                SQLite.createSQLTable(dataRow["id"].ToString());
                // The split expects order_text to end with a newline, like the text btn_reload
                // builds.
                string[] tmpStrList = dataRow["order_text"].ToString().Split('\n');
                // For example, "A\nB\n" splits to ["A","B",""], and dropping the last element
                // leaves ["A","B"].
                tmpStrList = tmpStrList.Take(tmpStrList.Count() - 1).ToArray(); // 最后一个一定是空
                List<string> sqlStrList = new List<string>();
                string taskId = dataRow["id"].ToString();
                foreach (var item in tmpStrList)
                {
                    // Each number starts as a placeholder row: state 0, company "未知", no trace
                    // lines and type "无物流". newQueryTask later fills these rows by matching
                    // order_number.
                    sqlStrList.Add("INSERT INTO 'task_item_" + taskId + @"'('task_id', 'state',
                                        'company','order_number','info_count','info','type','is_star') VALUES (" + taskId + ", '0','未知','" + sqlText(item) + "',0,'无物流','无物流','0');");
                }
                // The inserts run together through ExecuteSqlTran.
                SQLite.ExecuteSqlTran(sqlStrList);

                // 将列表刷新重来，避免没有刷新时长
                this.Dispatcher.Invoke(() =>
                {
                    // The grid is reloaded at once, so the next pass sees the new is_quicken value
                    // and the task moves on to querying.
                    init();
                });
            }
            #endregion
        }

        /// <summary>
        /// Asks the service to speed up the task by its task_name. A reply with code 1, or a msg
        /// containing "重复加急", sets is_quicken to "已加速", which stops queryTaskName from calling this
        /// again. Any other reply or a network error leaves "未加速", so the request is repeated on
        /// the next pass.
        /// </summary>
        public void speedTask(DataRow dataRow)
        {
            #region 任务加速
            Console.WriteLine(string.Format("尝试{0}的任务加急", dataRow["task_name"]));
            Dictionary<string, string> para = new Dictionary<string, string>();
            para.Add("act", "jiaji");
            para.Add("taskname", dataRow["task_name"].ToString());
            try
            {
                string temp = HttpUtil.Post(Tool.getConfig("ZHUZHUYUN_URL") + "/TaskList.aspx", para, Common.cookie);
                Console.WriteLine(temp);
                JObject jsonObj = JObject.Parse(temp);
                if ((int)jsonObj["code"] == 1 || !(jsonObj["msg"].ToString().IndexOf("重复加急") == -1))
                {
                    SQLite.ExecuteSql(string.Format(@"UPDATE 'task' SET is_quicken = '已加速'
                                    WHERE id = {0};", dataRow["id"]));
                    // Sets the flag that refreshUI clears on an idle tick.
                    Common.needUpdateComTable = true;
                    return;
                }
            }
            catch
            {
                Console.WriteLine("任务加急过程中出现网络错误");
            }
            #endregion
        }

        /// <summary>
        /// Asks the service for the task's progress. Below 100, only the task row is updated. At
        /// 100, the export spreadsheet is downloaded and its rows are copied into
        /// task_item_&lt;id&gt;, the task is marked finished, and, for tasks with the matching
        /// remark, the results are also copied into task_star.
        /// </summary>
        public void newQueryTask(DataRow dataRow)
        {
            #region 查询任务
            // 第二次发送时触发，根据name查询列表并导出到excel，然后更新信息保存到数据库
            string oneTaskId = dataRow["id"].ToString();
            string oneTaskName = dataRow["task_name"].ToString();

            // 接收 item
            Dictionary<string, string> paraSel = new Dictionary<string, string>();
            paraSel.Add("act", "progress");
            paraSel.Add("appid", Common.ZHUZHUYUN_APPID);
            paraSel.Add("outerid", Common.ZHUZHUYUN_OUTERID);
            // Only page 1 of the progress reply is requested, and only its msg object is used.
            paraSel.Add("pageno", "1");
            paraSel.Add("taskname", oneTaskName);
            string allInfoStr = "";
            try
            {
                allInfoStr = HttpUtil.Post(Tool.getConfig("ZHUZHUYUN_URL") + "/mini/select/", paraSel, Common.cookie);
            }
            catch
            {
                Console.WriteLine("任务查询中出现网络错误");
                return;
            }
            JObject jsonObj = JObject.Parse(allInfoStr);
            // msg is cast to an object here, so a reply whose msg is plain text throws, and
            // queryTaskName's catch handles it.
            jsonObj = (JObject)jsonObj["msg"];
            Console.WriteLine("更新了一条数据:" + oneTaskName);
            Console.WriteLine(allInfoStr);
            // 查询进度、进行中和结束时间
            string time = "进行中";
            // For example, jindu "37" stores rate "37%" with complete_time "进行中". Only "100" leads
            // on to the export path, which stores the current time instead.
            if (jsonObj["jindu"].ToString().Equals("100"))
            {
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                SQLite.ExecuteSql(string.Format("UPDATE 'task' SET rate = '{0}%', complete_time = '{1}' WHERE id = {2};", sqlText(jsonObj["jindu"]), time, oneTaskId));

                // 每次查询都进行刷新
                this.Dispatcher.Invoke(() =>
                {
                    init();
                });
                return;
            }

            string downUrl = Tool.getConfig("ZHUZHUYUN_URL") + "/Export.aspx?taskname=" + oneTaskName + "&tabi=0&com=shentong&his=no&sort=";
            // The export is saved as a temporary file named tempExcel.xlsx, and its path is
            // returned for NPOI to open.
            string tempPath = HttpUtil.HttpDownloadTempFile("tempExcel.xlsx", downUrl, Common.cookie);

            // excel 读取和读取到数据库
            using IWorkbook workbook = WorkbookFactory.Create(tempPath);
            ISheet sheet = workbook.GetSheetAt(0);
            List<string> sqlTranStr = new List<string>();
            // Row 0 is the header, so data starts at row 1. LastRowNum is zero-based, so this loop
            // includes the last row.
            for (int i = 1; i <= sheet.LastRowNum; i++)
            {
                // 第一行是标题，所以跳过
                IRow sheetRow = sheet.GetRow(i);
                // Columns 0–7 and 9–11 are read by position. Column 8 is not read.
                string orderNumber = sheetRow.GetCell(0).ToString();
                string tempCompanyName = sheetRow.GetCell(1).ToString();
                string tempQueryTime = sheetRow.GetCell(10).ToString();
                string tempSendTime = zhuzhuCheck(sheetRow.GetCell(2).ToString());
                string tempNewTime = zhuzhuCheck(sheetRow.GetCell(3).ToString());
                string tempLastWuliu = zhuzhuCheck(sheetRow.GetCell(11).ToString());
                string tempLastState = zhuzhuCheck(sheetRow.GetCell(9).ToString());

                // The count column must parse as an integer. Otherwise the exception ends this
                // method before anything has been written.
                int tempCount = Int32.Parse(sheetRow.GetCell(7).ToString());
                string tempTime_commit = Tool.time2hour(sheetRow.GetCell(4).ToString());
                string tempToNow = Tool.time2hour(sheetRow.GetCell(5).ToString());
                string tempNewByNow = Tool.time2hour(sheetRow.GetCell(6).ToString());

                // The same task id is used for both the table name and the task_id value. Rows are
                // matched by order_number against the placeholder rows that newZhuZhuCreateTask
                // inserted.
                sqlTranStr.Add(string.Format(@"UPDATE 'task_item_{0}' SET 
                                'task_id' = {1},
                                'company' = '{2}',
                                'query_time' = '{3}',
                                'send_time' = '{4}',
                                'new_time' = '{5}',
                                'info_count' = {6},
                                'info' =  '{7}',
                                'type' =  '{8}',
                                'time_com' = '{9}',
                                'send_time_to_now' = '{10}',
                                'new_time_to_now' = '{11}',
                                'is_star' = '0'
                                WHERE order_number = '{12}';",
                oneTaskId, oneTaskId, sqlText(Tool.resetInfoStr(tempCompanyName)), sqlText(tempQueryTime),
                sqlText(tempSendTime), sqlText(tempNewTime), tempCount, sqlText(Tool.resetInfoStr(tempLastWuliu)), sqlText(Tool.resetInfoStr(tempLastState)),
                sqlText(tempTime_commit), sqlText(tempToNow), sqlText(tempNewByNow), sqlText(Tool.resetInfoStr(orderNumber))));
            }
            // All item updates are applied in one ExecuteSqlTran call before the task row is
            // marked finished.
            SQLite.ExecuteSqlTran(sqlTranStr);
            // 整理列表中的数据
            SQLite.ExecuteSql(string.Format("UPDATE 'task' SET rate = '{0}%', complete_time = '{1}' WHERE id = {2};", sqlText(jsonObj["jindu"]), time, oneTaskId));
            // Uses the company cell of the first data row together with the task id.
            Tool.wuliuReSet(sheet.GetRow(1).GetCell(1).ToString(), oneTaskId);
            // 更新收藏表
            if (dataRow["remark"].Equals("收藏物流更新"))
            {
                DataTable reTable = SQLite.GetDataTable("SELECT * FROM task_item_" + oneTaskId + ";");
                for (int i = 0; i < reTable.Rows.Count; i++)
                {
                    // Each item row updates the task_star rows that share its order_number. Item
                    // numbers that have no saved row change nothing.
                    SQLite.ExecuteSql(string.Format(@"UPDATE 'task_star' 
                        SET query_time = '{0}',
                        send_time = '{1}',
                        new_time = '{2}',
                        info_count = '{3}',
                        info = '{4}',
                        type = '{5}',
                        state = '{6}',
                        time_com = '{7}',
                        send_time_to_now = '{8}',
                        new_time_to_now = '{9}',
                        now_province = '{10}',
                        now_city = '{11}',
                        delay_info = '{12}',
                        cuofen_info = '{13}'
                        WHERE order_number = '{14}';",
                        sqlText(reTable.Rows[i]["query_time"]), sqlText(reTable.Rows[i]["send_time"]), sqlText(reTable.Rows[i]["new_time"]), sqlText(reTable.Rows[i]["info_count"]),
                        sqlText(reTable.Rows[i]["info"]), sqlText(reTable.Rows[i]["type"]), sqlText(reTable.Rows[i]["state"]), sqlText(reTable.Rows[i]["time_com"]),
                        sqlText(reTable.Rows[i]["send_time_to_now"]), sqlText(reTable.Rows[i]["new_time_to_now"]), sqlText(reTable.Rows[i]["now_province"]), sqlText(reTable.Rows[i]["now_city"]),
                        sqlText(reTable.Rows[i]["delay_info"]), sqlText(reTable.Rows[i]["cuofen_info"]), sqlText(reTable.Rows[i]["order_number"])));
                }
            }
            // 每次查询都进行刷新
            this.Dispatcher.Invoke(() =>
            {
                init();
            });
            #endregion
        }
        /// <summary>
        /// Any value containing either marker becomes exactly "无物流", so spreadsheet cells with
        /// placeholder text are stored as the same value newZhuZhuCreateTask uses.
        /// </summary>
        public string zhuzhuCheck(string str)
        {
            // 金币查询的物流结果在没有结果的时候返回 猪猪...
            if (str.Contains("猪猪") || str.Contains("无物流"))
            {
                str = "无物流";
            }
            return str;
        }

        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal: null becomes "" and each single
        /// quote is doubled. For example, "it's" becomes "it''s", and DBNull.Value becomes ""
        /// through ToString.
        /// </summary>
        private static string sqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
        #endregion
        #region 按钮触发的点击事件
        /// <summary>
        /// The button's DataContext is read as the task id.
        /// </summary>
        private void btn_info(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            showInfo(btn.DataContext.ToString());

        }
        /// <summary>
        /// Opens details only for finished tasks, after a session check, then reloads the grid in
        /// case the dialog changed rows.
        /// </summary>
        public void showInfo(string id)
        {
            DataTable dbItem = SQLite.GetDataTable("SELECT * FROM task WHERE id = " + id + ";");
            if (!dbItem.Rows[0]["rate"].ToString().Equals("100%"))
            {
                MessageBox.Show("该任务暂未查询完毕,请等待", "提示");
                return;
            }
            if (!APIUtil.getUserInfo())
            {
                this.parentWindow.changePage("login");
                return;
            }
            new OrderInfo(dbItem).ShowDialog();
            init();
        }

        /// <summary>
        /// Only rows marked "出错" open in AddOrder, which receives the existing row here instead of
        /// null.
        /// </summary>
        private void btn_edit(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            DataTable dbItem = SQLite.GetDataTable(string.Format("SELECT * FROM task WHERE id = {0};", btn.DataContext));
            if (!dbItem.Rows[0]["is_quicken"].ToString().Equals("出错"))
            {
                MessageBox.Show("该任务未出现错误，无需编辑", "提示");
                return;
            }
            new AddOrder(dbItem.Rows[0]).ShowDialog();
            init();
        }

        /// <summary>
        /// Creates a new task from a finished task's item rows. The user picks a subset in
        /// ChongChaSelect, the number and company are sent to pushSearchOrderLog, and if that reply
        /// succeeds a fresh task row is inserted at "0%" for queryTaskName to pick up.
        /// </summary>
        private void btn_reload(object sender, RoutedEventArgs e)
        {
            if (!APIUtil.getUserInfo())
            {
                this.parentWindow.changePage("login");
                return;
            }
            Button btn = sender as Button;
            DataTable dbRow = SQLite.GetDataTable(string.Format("SELECT * FROM task WHERE id = {0};", btn.DataContext));
            DataRow redbItem = dbRow.Rows[0];
            string oldTaskId = redbItem["id"].ToString();
            if (!redbItem["rate"].ToString().Equals("100%"))
            {
                MessageBox.Show("仅支持查询完毕的任务进行重查", "提示");
                return;
            }
            ChongChaSelect select = new ChongChaSelect(oldTaskId);
            select.ShowDialog();
            if (!select.isOK)
            {
                return;
            }
            // 开始进行重新创建任务
            DataTable tempTable = null;
            string chongchaType = "全部重查";
            // The selected index picks both the filter and the remark label. For example, index 3
            // takes items with info_count below 3 and labels the new task "3条以下重查".
            switch (select.selectIndex)
            {
                case 0:
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId);
                    break;
                case 1:
                    chongchaType = "无物流重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where type = '无物流';");
                    break;
                case 2:
                    chongchaType = "仅1条的重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where info_count = 1;");
                    break;
                case 3:
                    chongchaType = "3条以下重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where info_count < 3;");
                    break;
                case 4:
                    chongchaType = "5条以下重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where info_count < 5;");
                    break;
                case 5:
                    chongchaType = "运输中重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where type = '运输中';");
                    break;
                case 6:
                    chongchaType = "已签收重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where type = '已签收';");
                    break;
                case 7:
                    chongchaType = "代收件重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where type = '代收';");
                    break;
                case 8:
                    chongchaType = "异常件重查";
                    tempTable = SQLite.GetDataTable("select order_number from task_item_" + oldTaskId + " where type = '异常件'");
                    break;
            }

            // 编号
            string AllOrders = "";
            // Each number is followed by "\n". This gives the trailing empty line that
            // newZhuZhuCreateTask drops before creating item rows.
            for (int i = 0; i < tempTable.Rows.Count; i++)
            {
                AllOrders = AllOrders + tempTable.Rows[i]["order_number"]?.ToString() + "\n";
            }
            string phone = "无";
            if (tempTable.Columns.Contains("phone_number"))
            {
                phone = tempTable.Rows[0]["phone_number"].ToString();
            }

            JObject logRes = APIUtil.pushSearchOrderLog(tempTable.Rows.Count, redbItem["company"].ToString(), AllOrders, phone);

            // When the reply's success is false, its message is shown and nothing is inserted.
            if (!(bool)logRes["success"])
            {
                MessageBox.Show(logRes["message"].ToString(), "提示");
                return;
            }

            // The user info is refreshed so the VIP check uses the current account type. Any type
            // name other than "普通用户" stores is_vip "1".
            APIUtil.getUserInfo();

            string tempIsVip = "0";
            if (!APIUtil.userInfo["vipType"]["name"].ToString().Equals("普通用户"))
            {
                tempIsVip = "1";
            }

            // mark is the MD5 of the user's phone and a timestamp, joined by an underscore.
            string reTaskId = Tool.md5(Common.userPhone + "_" + Tool.GetTimeStamp(false));

            // 更新到最新
            string currentTimeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The new row reuses the old task's company, payment info and phone text. Its remark
            // is the chosen re-query label, and spaces are removed from the order text.
            SQLite.ExecuteSql(string.Format(@"INSERT INTO 'task'('create_time', 'company_code', 'company', 'count',
                                    'rate',  'pay_info',
                                'remark', 'mark','order_text','complete_time','phone_text','user_phone','is_vip')
                                VALUES ('{0}','{1}', '{2}',{3},
                                '0%' , '{4}',
                                '{5}', '{6}','{7}','等待检查','{8}','{9}','{10}');", currentTimeStr, sqlText(redbItem["company_code"]),
                sqlText(redbItem["company"]), tempTable.Rows.Count, sqlText(redbItem["pay_info"]), chongchaType,
                sqlText(reTaskId), sqlText(AllOrders.Replace(" ", "")), sqlText(redbItem["phone_text"]), sqlText(Common.userPhone), tempIsVip));

            MessageBox.Show("重查任务创建成功，已加入查询队列", "提示");
            init();
        }

        /// <summary>
        /// Deletes one task after confirmation. Any error while reading or deleting is caught and
        /// only logged.
        /// </summary>
        private void btn_delete(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            try
            {
                if (MessageBox.Show("确认删除该订单？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    // The id is taken out of runningTaskId before the row goes away.
                    Common.runningTaskId.Remove(btn.DataContext.ToString());
                    // The row is read before deletion because delTask needs its task_name.
                    DataTable delete = SQLite.GetDataTable(string.Format("SELECT * FROM task WHERE id = {0};", btn.DataContext));
                    DataRow delDataRow = delete.Rows[0];
                    // The cloud delete runs on its own thread so the network call doesn't hold up
                    // the UI. delTask is handed the row, so a later delete cannot change it.
                    Thread delThread = new Thread(() => delTask(delDataRow));
                    delThread.Start();
                    SQLite.ExecuteSql(string.Format("DELETE FROM task WHERE id = {0};", btn.DataContext));
                    try
                    {
                        // Errors are ignored because a task whose remote create never succeeded
                        // has no task_item table.
                        SQLite.ExecuteSql(string.Format("DROP TABLE task_item_{0};", btn.DataContext));
                    }
                    catch
                    {
                    }
                    // VACUUM rebuilds the database file to reclaim the space freed by the delete
                    // and drop.
                    SQLite.ExecuteSql("VACUUM;");
                    init();
                }
            }
            catch
            {
                Console.WriteLine("删除时发生错误，估计为未找到表" + btn.DataContext?.ToString());
            }


        }
        /// <summary>
        /// Sends the remote delete request by task_name. The reply is only logged, and network
        /// errors are caught and logged.
        /// </summary>
        public void delTask(DataRow delDataRow)
        {
            Console.WriteLine(string.Format("尝试{0}的任务删除", delDataRow["task_name"]));
            Dictionary<string, string> para = new Dictionary<string, string>();
            para.Add("act", "del");
            para.Add("taskname", delDataRow["task_name"].ToString());
            try
            {
                string temp = HttpUtil.Post(Tool.getConfig("ZHUZHUYUN_URL") + "/TaskList.aspx", para, Common.cookie);
                Console.WriteLine(temp);
                Console.WriteLine("云端任务已删除");
            }
            catch
            {
                Console.WriteLine("任务加急过程中出现网络错误");
            }
        }
        #endregion

        #region 右侧控制
        /// <summary>
        /// A double-click with nothing selected selects and opens the first row. On an empty grid
        /// nothing is selected even after that, so the method returns.
        /// </summary>
        private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView dataRowView = (DataRowView)dataGrid.SelectedItem;
            if (dataRowView == null)
            {
                dataGrid.SelectedIndex = 0;
            }
            if (dataGrid.SelectedItem == null)
            {
                return;
            }
            DataRow dataRow = ((DataRowView)dataGrid.SelectedItem).Row;
            showInfo(dataRow["id"].ToString());
        }
        /// <summary>
        /// Opens OrderRemake once and, if it is confirmed, writes the same remark to every selected
        /// task. Setting the remark "收藏物流更新" makes newQueryTask copy that task's results into
        /// task_star.
        /// </summary>
        private void moreInfo(object sender, RoutedEventArgs e)
        {
            DataRowView tempData = (DataRowView)dataGrid.SelectedItem;
            if (tempData == null)
            {
                MessageBox.Show("您还未选择订单", "提示");
                return;
            }
            OrderRemake remake = new OrderRemake();
            remake.ShowDialog();
            if (!remake.isOK)
            {
                return;
            }
            foreach (DataRowView item in dataGrid.SelectedItems)
            {
                DataRow dataRow = item.Row;
                SQLite.ExecuteSql(string.Format("UPDATE task SET remark = '{0}' WHERE id = {1};", sqlText(remake.remarkStr), dataRow["id"]));
            }
            MessageBox.Show("备注修改已完成", "提示");
            init();
        }

        /// <summary>
        /// Repeats btn_delete's steps for each selected row, including a VACUUM after each one, but
        /// without its try/catch. The grid's items do not change during the loop, because the bound
        /// table is only replaced by the init call at the end.
        /// </summary>
        private void moreDelete(object sender, RoutedEventArgs e)
        {
            DataRowView tempData = (DataRowView)dataGrid.SelectedItem;
            if (tempData == null)
            {
                MessageBox.Show("您还未选择要删除的订单", "提示");
                return;
            }
            if (MessageBox.Show("确认批量删除这些订单？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                foreach (DataRowView item in dataGrid.SelectedItems)
                {
                    DataRow dataRow = item.Row;
                    Common.runningTaskId.Remove(dataRow["id"].ToString());
                    DataTable delete = SQLite.GetDataTable(string.Format("SELECT * FROM task WHERE id = {0};", dataRow["id"]));
                    DataRow delDataRow = delete.Rows[0];
                    Thread delThread = new Thread(() => delTask(delDataRow));
                    delThread.Start();
                    SQLite.ExecuteSql(string.Format("DELETE FROM task WHERE id = {0};", dataRow["id"]));
                    try
                    {
                        SQLite.ExecuteSql(string.Format("DROP TABLE task_item_{0};", dataRow["id"]));
                    }
                    catch
                    {
                    }
                    SQLite.ExecuteSql("VACUUM;");
                }
                MessageBox.Show("批量删除已完成", "提示");
                init();
            }

        }
        #endregion
    }
}
