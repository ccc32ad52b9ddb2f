/*
 * Drives a password-reset page hosted in MainWindow. The get-code button asks APIUtil to send a
 * verification code to the entered phone, and the reset button submits the code, phone and new
 * password. Both read the success and message fields of the JSON reply. Leaving the page, by the
 * back button or by a successful reset, restores the code button's text and enabled state so that
 * a later visit can request a code again.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using SolvaRen.API;

namespace SolvaRen.PageView
{
    /// <summary>
    /// ForgetPage.xaml 的交互逻辑
    /// </summary>
    public partial class ForgetPage : Page
    {
        private MainWindow parentWindow;
        public ForgetPage(MainWindow parentWindow)
        {
            InitializeComponent();
            this.parentWindow = parentWindow;

            backButton.Click += (s, e) =>
            {
                this.parentWindow.changePage("login");
                getCodeButton.Content = "验证码";
                getCodeButton.IsEnabled = true;
            };
        }

        private void getCodeButton_Click(object sender, RoutedEventArgs e)
        {
            JObject res = APIUtil.forgetPhoneCode(phoneTextBox.Text);
            if (!(bool)res["success"])
            {
                MessageBox.Show(res["message"].ToString(), "提示");
                return;
            }
            getCodeButton.Content = "已发送";
            // The button stays disabled after a successful send, and only the back button or a
            // successful reset enables it again.
            getCodeButton.IsEnabled = false;
            
        }

        private void regiterButton_Click(object sender, RoutedEventArgs e)
        {
            JObject res = APIUtil.forget(codeTextBox.Text, phoneTextBox.Text,pswTextBox.Password);
            MessageBox.Show(res["message"].ToString(), "提示");
            if (!(bool)res["success"])
            {
                return;
            }
            parentWindow.changePage("login");
            getCodeButton.Content = "验证码";
            getCodeButton.IsEnabled = true;
        }
    }
}
