/*
 * Puts the given title in the caption and the text in msgText, and has no other logic.
 */
using System.Windows;

namespace SolvaRen.Win
{
    /// <summary>
    /// OrderMessage.xaml 的交互逻辑
    /// </summary>
    public partial class OrderMessage : Window
    {
        public OrderMessage(string title, string text)
        {
            InitializeComponent();
            Title = title;
            msgText.Text = text;
        }
    }
}
