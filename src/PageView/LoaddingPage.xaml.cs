/*
 * Holds a page that has no behaviour beyond loading its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvaRen.PageView
{
    /// <summary>
    /// LoaddingPage.xaml 的交互逻辑
    /// </summary>
    public partial class LoaddingPage : Page
    {
        public LoaddingPage()
        {
            InitializeComponent();
        }
    }
}
