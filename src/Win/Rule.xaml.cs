/*
 * Edits one JSON rule row in rule_config. The constructor takes the row id from the RULE_INDEX
 * config value and loads the row's content into ten text boxes. Saving writes the boxes back into
 * that same JObject and upserts it. Because the loaded object is reused rather than rebuilt, keys
 * that have no box survive a save.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using SolvaRen.Util;

namespace SolvaRen.Win
{
    /// <summary>
    /// Rule.xaml 的交互逻辑
    /// 编辑 RULE_INDEX 指定的 rule_config 规则
    /// </summary>
    public partial class Rule : Window
    {
        private int index;
        private JObject ruleObj;

        public Rule()
        {
            InitializeComponent();
            // int.Parse throws when the config value is not an integer, so the window cannot be
            // built without a valid index.
            index = int.Parse(Tool.getConfig("RULE_INDEX"));
            object content = SQLite.GetSingle("SELECT content FROM rule_config WHERE id = $id;",
                new Microsoft.Data.Sqlite.SqliteParameter("$id", index));
            // When no row has this id, the object starts empty: every box shows nothing, and
            // saving creates the row.
            ruleObj = content == null ? new JObject() : JObject.Parse(content.ToString());

            cuofen_model.Text = (string)ruleObj["cuofen_model"];
            cuofen_count.Text = (string)ruleObj["cuofen_count"];
            cuofen_time.Text = (string)ruleObj["cuofen_time"];
            delay_paisong_time.Text = (string)ruleObj["delay_paisong_time"];
            delay_paisong_1model.Text = (string)ruleObj["delay_paisong_1model"];
            delay_paisong_2model.Text = (string)ruleObj["delay_paisong_2model"];
            delay_zhongzhuan_time.Text = (string)ruleObj["delay_zhongzhuan_time"];
            delay_zhongzhuan_1model.Text = (string)ruleObj["delay_zhongzhuan_1model"];
            delay_zhongzhuan_2model.Text = (string)ruleObj["delay_zhongzhuan_2model"];
            delay_stop_time.Text = (string)ruleObj["delay_stop_time"];
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ruleObj["cuofen_model"] = cuofen_model.Text;
            // Count and time fields are trimmed. Pattern fields keep their whitespace, including
            // newlines. All values are stored as JSON strings.
            ruleObj["cuofen_count"] = cuofen_count.Text.Trim();
            ruleObj["cuofen_time"] = cuofen_time.Text.Trim();
            ruleObj["delay_paisong_time"] = delay_paisong_time.Text.Trim();
            ruleObj["delay_paisong_1model"] = delay_paisong_1model.Text;
            ruleObj["delay_paisong_2model"] = delay_paisong_2model.Text;
            ruleObj["delay_zhongzhuan_time"] = delay_zhongzhuan_time.Text.Trim();
            ruleObj["delay_zhongzhuan_1model"] = delay_zhongzhuan_1model.Text;
            ruleObj["delay_zhongzhuan_2model"] = delay_zhongzhuan_2model.Text;
            ruleObj["delay_stop_time"] = delay_stop_time.Text.Trim();

            // INSERT OR REPLACE swaps out the whole row with this id. The compact JSON is bound as
            // a parameter, so quotes inside it need no escaping.
            SQLite.ExecuteSql("INSERT OR REPLACE INTO rule_config (id, content) VALUES ($id, $content);",
                new Microsoft.Data.Sqlite.SqliteParameter("$id", index),
                new Microsoft.Data.Sqlite.SqliteParameter("$content", ruleObj.ToString(Newtonsoft.Json.Formatting.None)));
            MessageBox.Show("规则保存成功", "提示");
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
