/*
 * Hosts every page in one frame and switches between them by name. The login, register, forget and
 * loading pages are built once in the constructor, and the menu page is built on its first use.
 * After each navigation the Navigated handler empties the back stack. Closing the window raises
 * the shared close flag in Common.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SolvaRen.PageView;
using SolvaRen.Util;

namespace SolvaRen
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private LoginPage loginPage;
        private RegiterPage regiterPage;
        private ForgetPage forgetPage;
        private LoaddingPage loaddingPage;
        private MenuPage menuPage;

        public MainWindow()
        {
            InitializeComponent();
            loginPage = new LoginPage(this);
            regiterPage = new RegiterPage(this);
            forgetPage = new ForgetPage(this);
            // Unlike the other three pages, the loading page is given no reference to this window.
            loaddingPage = new LoaddingPage();
            // 页面只由 changePage 切换，不保留后退记录
            mainFrame.Navigated += delegate { while (mainFrame.CanGoBack) mainFrame.RemoveBackEntry(); };
            changePage("login");
        }

        public void changePage(string name)
        {
            // Any name not matched below, "login" included, falls through to the login page.
            Page page = loginPage;
            switch (name)
            {
                case "regiter": page = regiterPage; break;
                case "forget": page = forgetPage; break;
                case "loadding": page = loaddingPage; break;
                case "mainMenu":
                    // 菜单页只创建一次，再次登录时只刷新列表，避免重复开启轮询线程
                    if (menuPage == null)
                        menuPage = new MenuPage(this);
                    else
                        menuPage.init();
                    page = menuPage;
                    break;
            }
            mainFrame.Navigate(page);
        }

        /// <summary>
        /// This handler only sets the flag and does not cancel the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Common.close = true;
        }
    }
}
