/*
 * Collects a remark. Read remarkStr only when isOK is true: the cancel button, or closing the
 * window, leaves isOK false and remarkStr empty.
 */
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// OrderRemake.xaml 的交互逻辑
    /// </summary>
    public partial class OrderRemake : Window
    {
        public bool isOK = false;
        public string remarkStr = "";

        public OrderRemake()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            remarkStr = remarkText.Text;
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
