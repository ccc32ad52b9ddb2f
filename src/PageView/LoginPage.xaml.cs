/*
 * Restores the remembered username and password from config and fills two text blocks from the
 * server. On submit it saves the remember settings, then runs the login sequence on a worker
 * thread. The sequence logs in, stores the token on APIUtil, loads user info and a third-party
 * key, sets the Common flags and posts one welcome request with Common.cookie. Any failure shows a
 * message and returns to the login page through Dispatcher.Invoke, because controls can be touched
 * only on the UI thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SolvaRen.API;
using SolvaRen.Util;

namespace SolvaRen.PageView
{
    public partial class LoginPage : System.Windows.Controls.Page
    {
        public LoginPage(MainWindow parentWindow)
        {
            InitializeComponent();

            this.parentWindow = parentWindow;
            regiterButton.Click += (s, e) => { this.parentWindow.changePage("regiter"); };
            forgetPsw.Click += (s, e) => { this.parentWindow.changePage("forget"); };
            loginButton.Click += (s, e) => { checkLogin(); };

            // The password is restored only when REMENBER_PSW is 1 and a value is stored.
            // int.Parse throws if that setting is not numeric.
            if (int.Parse(Tool.getConfig("REMENBER_PSW")) == 1 && !Tool.getConfig("REMENBER_VALUE").Equals(""))
            {
                remenberButton.IsChecked = true;
                pswTextBox.Password = Tool.getConfig("REMENBER_VALUE");
                psw = Tool.getConfig("REMENBER_VALUE");
            }
            usernameTextBox.Text = Tool.getConfig("REMENBER_USERNAME");

            // Any failure while fetching the side texts is ignored, and the blocks keep their
            // existing content.
            try
            {
                string stringLeftMessage = APIUtil.getConfigKeyRemark("登录界面左边内容");
                string stringRightMessage = APIUtil.getConfigKeyRemark("登录界面右边内容");
                textBlockLeft.Text = stringLeftMessage;
                textBlockRight.Text = stringRightMessage;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs off the UI thread, so every UI change goes through Dispatcher.Invoke. checkLogin
        /// sets username and psw before starting it.
        /// </summary>
        public void loginTask()//login task
        {
            JObject loginRes = APIUtil.login(username, psw);
            if (!(bool)loginRes["success"])
            {
                //login failed
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(loginRes["message"].ToString(), "提示");

                    parentWindow.changePage("login");
                }));
                this.Dispatcher.Invoke(new Action(() =>
                {
                    pswTextBox.Password = "";
                }));
                // The stored copy is cleared together with the box, so a failed attempt leaves no
                // password in the page.
                psw = "";
            }
            else
            {
                //login ok
                APIUtil.token = loginRes["data"]["token"].ToString();
                //User info
                if (!APIUtil.getUserInfo())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("用户信息获取异常，请尝试重新登录", "提示");

                        parentWindow.changePage("login");
                    }));
                    return;
                }
                //zhuzhuyun cook
                if (!APIUtil.getZhuZhuYunKey())
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("用户三方信息获取异常", "提示");
                        parentWindow.changePage("login");
                    }));
                    return;
                }
                // These flags are set before the welcome post, so they stay true even if that post
                // fails and the page returns to login.
                Common.needUpdateRate = true;
                Common.login = true;
                try
                {
                    Dictionary<string, string> BodyData = new Dictionary<string, string>();
                    string PostUrl = Tool.getConfig("ZHUZHUYUN_URL") + "/mini/welcome/?appid=" + Common.ZHUZHUYUN_APPID + "&outerid=" + Common.ZHUZHUYUN_OUTERID;
                    // The response is ignored. Only an exception counts as a network failure.
                    HttpUtil.Post(PostUrl, BodyData, Common.cookie);
                }
                catch
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("网络异常", "提示");
                        parentWindow.changePage("login");
                    }));
                    return;
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    parentWindow.changePage("mainMenu");
                }));
            }
        }

        /// <summary>
        /// Switches to the loading page first, reads the inputs on the UI thread, and saves the
        /// remember settings before the worker starts. The username is saved whether or not the
        /// password is remembered.
        /// </summary>
        public void checkLogin()
        {
            parentWindow.changePage("loadding");

            Thread task = new Thread(loginTask);
            username = usernameTextBox.Text;
            psw = pswTextBox.Password;
            if (remenberButton.IsChecked.Value)
            {
                Tool.saveConfig("REMENBER_PSW", "1");
                Tool.saveConfig("REMENBER_VALUE", psw);
            }
            else
            {
                Tool.saveConfig("REMENBER_PSW", "0");
                Tool.saveConfig("REMENBER_VALUE", "");
            }
            Tool.saveConfig("REMENBER_USERNAME", username);
            task.Start();
        }

        /// <summary>
        /// Keeps psw in step with the box on every key. Return also submits the form.
        /// </summary>
        private void pswTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                psw = pswTextBox.Password;
                checkLogin();
            }
            else
            {
                psw = pswTextBox.Password;
            }
        }

        private MainWindow parentWindow;
        private string psw;
        private string username;
    }
}
