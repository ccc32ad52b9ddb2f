/*
 * Runs one tracking task. The constructor seeds the task's item table on the first run, loads
 * pending rows (state '0') and, if any remain, starts a progress thread and a query thread.
 * startQuery groups rows into batches of onceOrderCount and hands each batch to the thread pool,
 * with at most maxThreadNum batches at once. Each batch is dispatched by typeStr to a query class
 * that writes the results back. rateUpdate polls completed rows every three seconds and stops once
 * countCom reaches the pending row count. isDelete, countCom and threadNumCount are shared across
 * these threads.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using SolvaRen.Util;

namespace SolvaRen.KuaiDi
{
    class MyKuaiDi
    {
        /// <summary>
        /// count is the batch size for startQuery. The isvip client is used only when typeStr
        /// matches none of the named branches in onceHTTPQuery.
        /// </summary>
        public MyKuaiDi(string type, DataRow data, int count,bool isvip)
        {
            onceOrderCount = count;
            typeStr = type;
            dataRow = data;
            this.isvip = isvip;
            // allOrderCount comes from the task row's count column and is the denominator of the
            // rate. The query loop works only over rows still pending.
            allOrderCount = int.Parse(dataRow["count"].ToString());
            taskId = dataRow["id"].ToString();

            if (type.Equals("圆通"))
            {
                yuantong = new YuanTong();
            }
            if (type.Equals("中通"))
            {
                zhongtong = new ZhongTong();
            }
            if (isvip)
            {
                aliAPI = new AliAPI();
            }

            string meiyou = "";
            if (isvip)
                meiyou = ",将使用特殊查询接口";
            Console.WriteLine("开启了一项[" + type + "]任务，将使用自定义查询，id为" + taskId + meiyou);
            Common.runningTaskId.Add(taskId);

            createTableTest();
            orderListTable = SQLite.GetDataTable("SELECT * FROM task_item_" + taskId + " WHERE state = '0';");

            // With nothing pending, the task is set to 100% and removed from the running list at
            // once, and neither thread starts.
            if (orderListTable.Rows.Count == 0)
            {
                string checkTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SQLite.ExecuteSql("UPDATE 'task' SET rate = '100%', complete_time = '" + checkTime + "' WHERE id = " + taskId + ";");
                Common.runningTaskId.Remove(taskId);
            }
            else
            {
                // Both are foreground threads started from the constructor, so the work continues
                // after construction returns.
                Thread thread = new Thread(rateUpdate);
                thread.Start();
                Thread checkThread = new Thread(startQuery);
                checkThread.Start();
            }
        }

        /// <summary>
        /// Only a task whose complete_time still holds the waiting text gets its table created and
        /// filled. Its complete_time is then set to the querying text, so later runs skip seeding
        /// and resume from state '0' rows.
        /// </summary>
        public void createTableTest()
        {
            //一旦开始就会开始记录
            if (dataRow["complete_time"].ToString().Equals("等待检查"))
            {
                SQLite.createSQLTable(taskId);

                string[] or = dataRow["order_text"].ToString().Split('\n');
                // The last element after the split is dropped, so the text is expected to end with
                // a newline. For example, "A\nB\n" gives A and B, while "A\nB" keeps only A.
                or = or.Take(or.Count() - 1).ToArray();

                List<string> sqlStrList = new List<string>();
                foreach (string item in or)
                {
                    sqlStrList.Add(string.Format(@"INSERT INTO 'task_item_{0}'('task_id', 'state',
                                        'company','order_number','phone_number','info_count','info','type','is_star') VALUES ({1}, '0','{2}','{3}','{4}',0,'无物流','无物流','0');", taskId, taskId, typeStr, item.Replace("'", "''"), dataRow["phone_text"].ToString().Replace("'", "''")));
                }
                String isVipStr = "高速查";
                if (isvip)
                {
                    isVipStr = "普通查";
                }
                SQLite.ExecuteSqlTran(sqlStrList);
                SQLite.ExecuteSql(@"UPDATE 'task' SET 
                                is_quicken = '" + isVipStr + @"',
                                complete_time = '查询中' WHERE id = " + taskId + ";");
            }
        }

        public void startQuery()
        {
            List<string> orderCountList = new List<string>();
            for (int i = 0; i < orderListTable.Rows.Count; i++)
            {
                if (Common.close)//退出
                {
                    return;
                }

                //中通需要查询电话
                if (typeStr.Equals("中通"))
                {
                    // For the ZhongTong type each entry is "order|phone". The phone defaults to
                    // 0000 when the table has no phone_number column.
                    string phone = "0000";
                    if (orderListTable.Columns.Contains("phone_number"))
                    {
                        phone = orderListTable.Rows[i]["phone_number"].ToString();
                    }
                    orderCountList.Add(orderListTable.Rows[i]["order_number"].ToString() + "|" + phone);
                }
                else
                    orderCountList.Add(orderListTable.Rows[i]["order_number"].ToString());

                //单词查询结果，或是最后一次
                if (orderCountList.Count == onceOrderCount || i == orderListTable.Rows.Count - 1)
                {
                    string allOrderString = "";
                    foreach (string item in orderCountList)//拼接字符串
                    {
                        allOrderString = allOrderString + "'" + item + "'";
                        int plus = orderCountList.IndexOf(item);
                        if (plus != (orderCountList.Count - 1))
                        {
                            allOrderString = allOrderString + ",";
                        }
                    }
                    List<string> copyTempOrderCountList = orderCountList.Copy<List<string>>();//这里需要克隆一份，因为下面的Thread并不会立刻执行

                    // Waits in 100 ms steps for a free slot, and leaves early if isDelete is set.
                    // Only this loop increments threadNumCount, so the count cannot pass
                    // maxThreadNum between the check and threadCountCom(1).
                    while (!(threadNumCount < maxThreadNum))
                    {
                        if (isDelete)
                        {
                            return;
                        }
                        Thread.Sleep(100);
                    } //等待线程空闲                            
                    // Each slot taken here is released exactly once by the worker, both on the
                    // early isDelete exit and after the query.
                    threadCountCom(1);

                    ThreadPool.QueueUserWorkItem(delegate (object t)
                    {
                        if (isDelete)
                        {
                            threadCountCom(-1);
                            return;//如果已经是删除或关闭，则直接退出线程。
                        }

                        try
                        {
                            onceHTTPQuery(copyTempOrderCountList);
                        }
                        catch (Exception e)
                        {
                            // A "no such table" error means the task's item table is gone. Setting
                            // isDelete stops later workers and rateUpdate. Any other exception is
                            // dropped here.
                            if (e.Message.IndexOf("no such table") != -1)
                            {
                                isDelete = true;
                            }
                        }
                        threadCountCom(-1);
                    });
                    orderCountList = new List<string>();
                }
            }
        }

        /// <summary>
        /// Adjusts the running-worker count under a lock on this instance, the same lock
        /// countComAdd uses.
        /// </summary>
        public void threadCountCom(int i)
        {
            lock (this)
            {
                threadNumCount = threadNumCount + i;
            }
        }

        /// <summary>
        /// Runs one batch through the class that matches typeStr. Exceptions are stored so that
        /// countComAdd always runs first, and the last one caught is then rethrown. countCom must
        /// grow by the batch size even on failure, because rateUpdate ends only when countCom
        /// equals the pending row count.
        /// </summary>
        public void onceHTTPQuery(List<string> orderList)
        {
            bool isEx = false;
            Exception e = null;

            if (isDelete)
            {
                return;
            }//如果已经是删除或关闭，则直接退出
            if (typeStr.Equals("中通"))
            {
                try
                {
                    string resultStr = zhongtong.onceQuery(orderList);
                    zhongtong.onceSqlAdd(resultStr, taskId, orderList[0]);
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("中通单次查询出现错误1");
                }
                try
                {
                    // The buffered ZhongTong SQL is run when countCom is a multiple of 30 or this
                    // batch is the last. For example, with 100 pending rows in batches of 10,
                    // countCom values 0, 30, 60 and 90 trigger it, and 90+10=100 also marks the
                    // last batch.
                    if (countCom % 30 == 0 || countCom + orderList.Count == orderListTable.Rows.Count)
                    {
                        zhongtong.runZhongTongSql();
                    }
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("中通单次查询出现错误2");
                }
                countComAdd(orderList.Count);
            }
            else if (typeStr.Equals("申通"))
            {
                try
                {
                    string resultStr = ShenTong.onceQuery(orderList);
                    //1.0 json
                    JObject mobileData = JObject.Parse(resultStr);
                    string d = mobileData["data"].ToString().Trim();
                    // Results are written only when success is true. A false reply still counts
                    // the batch as done, which leaves its rows at state '0'.
                    if ((bool)mobileData["success"])
                    {
                        ShenTong.onceSqlAdd(mobileData, taskId, orderList);
                    }
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("申通单次查询出现错误");
                }
                countComAdd(orderList.Count);
            }
            else if (typeStr.Equals("圆通"))
            {
                try
                {
                    string resultStr = yuantong.onceQuery(orderList);
                    yuantong.onceSqlAdd(resultStr, taskId, orderList[0]);
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("圆通单次查询出现错误1");
                }
                try
                {
                    if (countCom % 30 == 0 || countCom + orderList.Count == orderListTable.Rows.Count)
                    {
                        yuantong.runYuanTongSql();
                    }
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("圆通单次查询出现错误2");
                }
                countComAdd(orderList.Count);
            }
            else if (typeStr.Equals("极兔"))
            {
                try
                {
                    string resultStr = JiTu.onceQuery(orderList);
                    //1.0 json
                    JObject mobileData = JObject.Parse(resultStr);
                    // Only a msg of exactly "success" leads to a write. Any other reply counts the
                    // batch without changing its rows.
                    if (mobileData["msg"].ToString().Equals("success"))
                    {
                        JiTu.onceSqlAdd(mobileData, taskId);
                    }
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("极兔单次查询出现错误");
                }
                countComAdd(orderList.Count);
            }
            else if (isvip)
            {
                // Reached only when typeStr matches none of the names above and isvip is true. The
                // task's whole phone_text is sent with every batch.
                try
                {
                    string resultStr = aliAPI.onceQuery(orderList, dataRow["phone_text"].ToString());
                    aliAPI.onceSqlAdd(resultStr, taskId, orderList[0]);
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("阿里云接口单次查询出现错误1");
                }
                try
                {
                    if (countCom % 30 == 0 || countCom + orderList.Count == orderListTable.Rows.Count)
                    {
                        aliAPI.runYuanTongSql();
                    }
                }
                catch (Exception ex)
                {
                    isEx = true;
                    e = ex;
                    Console.WriteLine("阿里云接口单次查询出现错误2");
                }
                countComAdd(orderList.Count);
            }
            else
            {
                // countCom is advanced before the throw so the progress loop can still finish. The
                // exception is dropped by startQuery's worker.
                countComAdd(orderList.Count);
                throw new Exception("没有这种快递自有接口：[" + typeStr + "]");
            }

            // Only the last stored exception is rethrown, after countCom has already been
            // advanced.
            if (isEx)
            {
                Console.WriteLine(e);
                throw e;
            }
        }

        public void countComAdd(int count)
        {
            lock (this)
            {
                countCom = countCom + count;
            }
        }

        /// <summary>
        /// Each pass counts rows in state '1' against allOrderCount. For example, 45 of 60 gives
        /// (45/60)*100 = 75, and the int cast truncates any fraction. At exactly 100 it stores a
        /// finish time and calls Tool.wuliuReSet. Any exception, such as a dropped table, only
        /// removes the task from the running list.
        /// </summary>
        public void rateUpdate()//线程：更新进度
        {
            try
            {
                while (true)
                {
                    if (isDelete)
                    {
                        lock (Common.runningTaskId)
                        {
                            Common.runningTaskId.Remove(taskId);
                        }
                        return;
                    }
                    if (Common.close)
                    {
                        return;
                    }

                    int count = int.Parse(SQLite.GetSingle("select count(id) from task_item_" + taskId + " where state = '1'").ToString());
                    int rateInt = (int)(((float)count / allOrderCount) * 100f);

                    string timeComplete = "查询中";
                    if (rateInt == 100)
                    {
                        timeComplete = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        Tool.wuliuReSet(typeStr, taskId);
                    }
                    SQLite.ExecuteSql(String.Format("UPDATE 'task' SET rate = '{0}%', complete_time = '{1}' WHERE id = {2};", rateInt, timeComplete, taskId));

                    // The exit depends on batches dispatched, not on rows updated. The rate
                    // written on the final pass can therefore stay below 100 when some batches
                    // returned nothing.
                    if (countCom == orderListTable.Rows.Count)
                    {
                        //退出,全部完成
                        lock (Common.runningTaskId)
                        {
                            Common.runningTaskId.Remove(taskId);
                        }
                        return;
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(3));
                }
            }
            catch (Exception)
            {
                lock (Common.runningTaskId)
                {
                    Common.runningTaskId.Remove(taskId);
                }
            }
        }

        /// <summary>
        /// Holds only the rows that were pending at construction. Its row count is the target for
        /// countCom.
        /// </summary>
        private DataTable orderListTable;//订单列表
        private string typeStr = "";
        private DataRow dataRow = null;
        private int onceOrderCount = 0;
        private string taskId = "";
        private int allOrderCount = 0;
        /// <summary>
        /// The number of orders whose batch has finished, failed or been skipped. It changes only
        /// through countComAdd.
        /// </summary>
        private int countCom = 0;
        private int maxThreadNum = 4;
        private int threadNumCount = 0;
        private bool isvip = false;
        /// <summary>
        /// Set when the item table disappears. It stops the slot wait in startQuery, new workers,
        /// onceHTTPQuery and rateUpdate.
        /// </summary>
        private bool isDelete = false;

        /// <summary>
        /// Each client is created in the constructor only for its matching type, or for isvip, and
        /// stays null otherwise.
        /// </summary>
        private YuanTong yuantong = null;
        private ZhongTong zhongtong = null;
        private AliAPI aliAPI = null;
    }
}
