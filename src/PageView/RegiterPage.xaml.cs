/*
 * One button asks the server for a phone code and disables itself once the code is sent. The
 * register button submits code, phone and password and goes back to login on success. Both calls
 * run on the UI thread and read success and message from the JObject reply. Leaving the page, by
 * back or by success, resets the code button so a later visit can request a code again.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvaRen.API;
using SolvaRen.Util;

namespace SolvaRen.PageView
{
    public partial class RegiterPage : Page
    {
        public RegiterPage(MainWindow parentWindow)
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
            // A failed request shows the server message and leaves the button enabled for another
            // try.
            JObject registerPhoneCodeRes = APIUtil.registerPhoneCode(phoneTextBox.Text);
            if (!(bool)registerPhoneCodeRes["success"])
            {
                MessageBox.Show(registerPhoneCodeRes["message"].ToString(), "提示");
            }
            else
            {
                getCodeButton.Content = "已发送";
                getCodeButton.IsEnabled = false;
            }
        }

        private void regiterButton_Click(object sender, RoutedEventArgs e)
        {
            JObject regiterRes = APIUtil.register(codeTextBox.Text, phoneTextBox.Text, pswTextBox.Password);
            // The server message is shown for both outcomes. On failure the page stays as it is,
            // with its fields kept.
            MessageBox.Show(regiterRes["message"].ToString(), "提示");
            if (!(bool)regiterRes["success"])
            {

            }
            else
            {
                parentWindow.changePage("login");
                getCodeButton.Content = "验证码";
                getCodeButton.IsEnabled = true;
            }
        }

        private MainWindow parentWindow;
    }
}
