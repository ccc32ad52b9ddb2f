/*
 * Asks for a positive amount. Callers check isOK before reading number, which stays 0 if the
 * window closes without a valid entry.
 */
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// PriceInput.xaml 的交互逻辑
    /// </summary>
    public partial class PriceInput : Window
    {
        public bool isOK = false;
        public double number = 0;

        public PriceInput()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            double value;
            // Parsing uses the current culture. Infinity, NaN, zero and negative values are all
            // refused; for example "-5" shows the prompt and keeps the window open.
            if (!double.TryParse(priceText.Text.Trim(), out value) || !double.IsFinite(value) || value <= 0)
            {
                MessageBox.Show("请输入大于0的金额", "提示");
                return;
            }
            number = value;
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
