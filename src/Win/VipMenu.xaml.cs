/*
 * Lists the recharge plans from APIUtil.getVipMenu in a grid, with one extra row added for a
 * custom amount, and sets isOK only after the grid is filled. The button sends either the chosen
 * plan's id or an amount typed into PriceInput to APIUtil.vipPay, using WeChat or Alipay. It shows
 * the returned codeUrl in PayQCode. When that dialog reports isOK, this window closes and a
 * freshly loaded UserInfo is shown. Hyperlinks in the window open through the shell.
 */
using Newtonsoft.Json.Linq;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using SolvaRen.API;

namespace SolvaRen.Win
{
    /// <summary>
    /// VipMenu.xaml 的交互逻辑
    /// </summary>
    public partial class VipMenu : Window
    {
        public bool isOK = false;

        public VipMenu()
        {
            InitializeComponent();
            // Only the columns declared on the grid are shown, so the DataTable's columns are not
            // added to it automatically.
            dataGrid.AutoGenerateColumns = false;

            JObject obj = APIUtil.getVipMenu();
            if (!(bool)obj["success"])
            {
                MessageBox.Show(obj["message"].ToString(), "提示");
                return;
            }

            DataTable orderDt = new DataTable();
            orderDt.Columns.Add("id");
            orderDt.Columns.Add("name");
            orderDt.Columns.Add("price");


            foreach (JObject o in obj["data"].ToArray())
            {
                DataRow newRow = orderDt.NewRow();
                newRow["id"] = o["id"];
                newRow["name"] = o["name"];
                // Prices are shown as text with 元 appended, so a price of 30 becomes "30元"; a
                // missing price leaves just "元".
                newRow["price"] = o["price"]?.ToString() + "元";

                orderDt.Rows.Add(newRow);
            }
            // This extra row stands for a custom amount. Button_Click detects it by its name, not
            // by the -1 id.
            DataRow newRowCus = orderDt.NewRow();
            newRowCus["id"] = "-1";
            newRowCus["name"] = "自定义输入金额充值";
            newRowCus["price"] = "请先联系管理员";
            orderDt.Rows.Add(newRowCus);

            dataGrid.ItemsSource = orderDt.DefaultView;

            isOK = true;

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItem == null)
            {
                MessageBox.Show("请先选择要充值的套餐", "提示");
                return;
            }
            // SelectedItem is a DataRowView because ItemsSource is the DataTable's DefaultView.
            DataRow row = ((DataRowView)dataGrid.SelectedItem).Row;

            // For a custom amount, vipId stays "0". For a plan, price stays 0.
            double price = 0;
            string type = "微信";
            string vipId = "0";

            if (row["name"].ToString().Equals("自定义输入金额充值"))
            {
                PriceInput priceInput = new PriceInput();
                priceInput.ShowDialog();
                if (!priceInput.isOK)
                {
                    return;
                }
                price = priceInput.number;
            }
            else
            {
                vipId = row["id"].ToString();
            }

            // When the WeChat option is not checked, Alipay is used.
            if (!wxBtn.IsChecked.Value)
                type = "支付宝";

            // With plan id 2 chosen and WeChat checked, this sends ("微信", "2", "0"). With a custom
            // 50 chosen and Alipay selected, it sends ("支付宝", "0", "50").
            JObject obj = APIUtil.vipPay(type, vipId, price.ToString());

            if (!(bool)obj["success"])
            {
                MessageBox.Show(obj["message"].ToString(), "提示");
                return;
            }

            // On success, the reply's data is expected to carry codeUrl; the chosen payment type
            // is passed along for the QR dialog.
            PayQCode payQCode = new PayQCode(obj["data"]["codeUrl"].ToString(), type);
            payQCode.ShowDialog();

            // This window closes first, then a fresh UserInfo is fetched so the new quota and plan
            // are shown.
            if (payQCode.isOK)
            {
                Close();
                UserInfo userInfo = new UserInfo();
                if (userInfo.isOK)
                    userInfo.ShowDialog();   
            }
        }

        private void hyperlinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            // UseShellExecute makes the operating system open the link's absolute URI with its
            // default handler. Without it, .NET would try to run the URL as an executable and
            // fail.
            ProcessStartInfo info = new ProcessStartInfo(hyperlink.NavigateUri.AbsoluteUri);
            info.UseShellExecute = true;
            Process.Start(info);
        }
    }
}
