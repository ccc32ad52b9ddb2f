/*
 * Loads the recharge history with APIUtil.getVipOrder and fills the grid with each order's price
 * (with 元 added), plan name, creation time and order id. A failed request or an empty list shows a
 * message and returns early, so isOK is true only when the grid holds at least one order.
 */
using Newtonsoft.Json.Linq;
using System.Data;
using System.Linq;
using System.Windows;
using SolvaRen.API;

namespace SolvaRen.Win
{
    /// <summary>
    /// VipOrder.xaml 的交互逻辑
    /// </summary>
    public partial class VipOrder : Window
    {
        public bool isOK = false;

        public VipOrder()
        {
            InitializeComponent();
            dataGrid.AutoGenerateColumns = false;

            JObject obj = APIUtil.getVipOrder();
            if (!(bool)obj["success"])
            {
                MessageBox.Show(obj["message"].ToString(), "提示");
                return;
            }

            DataTable orderDt = new DataTable();
            orderDt.Columns.Add("price");
            orderDt.Columns.Add("name");
            orderDt.Columns.Add("createTime");
            orderDt.Columns.Add("orderId");

            // When there is no history, the window is left with isOK false and an empty grid.
            if (obj["data"].ToArray().Length < 1)
            {
                MessageBox.Show("未查询您有效的充值记录", "提示");
                return;
            }

            foreach (JObject o in obj["data"].ToArray())
            {
                DataRow newRow = orderDt.NewRow();
                newRow["createTime"] = o["createTime"];
                // The grid's name column takes the order's vipName field, not a field called name.
                newRow["name"] = o["vipName"];
                newRow["price"] = o["price"]?.ToString() + "元";
                newRow["orderId"] = o["orderId"];

                orderDt.Rows.Add(newRow);
            }

            dataGrid.ItemsSource = orderDt.DefaultView;

            isOK = true;
        }
    }
}
