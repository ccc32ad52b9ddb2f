/*
 * Edits the three wuliu_config texts (异常件, 已签收, 代收) for one courier. Each text is loaded into a
 * box, falling back to a default when no row exists. Saving writes each text by updating the
 * courier's matching row, or inserting one when the update touched nothing. isOK becomes true only
 * when the save button ran all three writes; the other button closes without saving.
 */
using System.Windows;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// WuliuType.xaml 的交互逻辑
    /// 编辑 Tool.wuliuReSet 读取的 wuliu_config 规则
    /// </summary>
    public partial class WuliuType : Window
    {
        public bool isOK = false;
        /// <summary>
        /// This is the key for every read and write, and it is stored only after the EMS rename, so
        /// loading and saving always use the same company value.
        /// </summary>
        private string company;

        public WuliuType(string company)
        {
            InitializeComponent();
            // Same key as Tool.wuliuReSet: every EMS variant shares the rows stored under "EMS".
            if (company.Contains("EMS"))
            {
                // For example, a name containing EMS, such as "EMS特快", is read and saved as "EMS".
                company = "EMS";
            }
            this.company = company;
            companyLabel.Content = "快递公司：" + company;

            // A missing row shows the default that Tool.wuliuReSet would write for it.
            yichangText.Text = getContent("异常件", "退回");
            qianshouText.Text = getContent("已签收", "已签收");
            daishouText.Text = getContent("代收", "代收");
        }

        private string getContent(string name, string defaultContent)
        {
            // The name and company go in as bound parameters, so their text is matched as values
            // and never becomes part of the SQL.
            object obj = SQLite.GetSingle("SELECT content FROM wuliu_config WHERE name = $name AND company = $company;",
                new Microsoft.Data.Sqlite.SqliteParameter("$name", name),
                new Microsoft.Data.Sqlite.SqliteParameter("$company", company));
            return obj == null ? defaultContent : obj.ToString();
        }

        private void saveContent(string name, string content)
        {
            int count = SQLite.ExecuteSql("UPDATE wuliu_config SET content = $content WHERE name = $name AND company = $company;",
                new Microsoft.Data.Sqlite.SqliteParameter("$content", content),
                new Microsoft.Data.Sqlite.SqliteParameter("$name", name),
                new Microsoft.Data.Sqlite.SqliteParameter("$company", company));
            // When the UPDATE reports no rows, no row exists yet for this name and company, so one
            // is inserted. When rows do exist, every matching row gets the new content and nothing
            // is inserted.
            if (count < 1)
            {
                SQLite.ExecuteSql("INSERT INTO wuliu_config (company, name, content) VALUES ($company, $name, $content);",
                    new Microsoft.Data.Sqlite.SqliteParameter("$company", company),
                    new Microsoft.Data.Sqlite.SqliteParameter("$name", name),
                    new Microsoft.Data.Sqlite.SqliteParameter("$content", content));
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            saveContent("异常件", yichangText.Text);
            saveContent("已签收", qianshouText.Text);
            saveContent("代收", daishouText.Text);
            // isOK is set only after all three texts are written; closing through Button_Click_1
            // leaves it false.
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
