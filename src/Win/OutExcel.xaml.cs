/*
 * Asks for a save path and writes the given DataTable to an .xlsx file through Tool.CreateExcel.
 * The row count shown is read once, in the constructor. If the export fails, the error message is
 * shown and the window stays open for another try; if it succeeds, the window closes.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Windows;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// OutExcel.xaml 的交互逻辑
    /// </summary>
    public partial class OutExcel : Window
    {
        private DataTable dt;
        private bool isStar;

        /// <summary>
        /// isStar 为 true 时表格来自我的收藏，只影响默认文件名
        /// </summary>
        public OutExcel(DataTable dt, bool isStar)
        {
            InitializeComponent();
            this.dt = dt;
            this.isStar = isStar;
            countLabel.Content = string.Format("当前页共{0}条数据", dt.Rows.Count);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel文件|*.xlsx";
            dialog.DefaultExt = ".xlsx";
            // The timestamp is fourteen digits, from year to second, so exports made in different
            // seconds get different default names.
            dialog.FileName = (isStar ? "我的收藏_" : "查询详情_") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            // Cancelling returns false or null, and both end here without exporting.
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                Tool.CreateExcel(dt, dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "提示");
                return;
            }
            MessageBox.Show("导出成功", "提示");
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
