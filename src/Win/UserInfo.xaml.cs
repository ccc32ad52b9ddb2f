/*
 * Shows the signed-in account's phone, sign-up time, daily and remaining lookup counts, plan, and
 * plan expiry as one text block, read from APIUtil.userInfo after APIUtil.getUserInfo returns
 * true. isOK turns true only once that text has been filled in.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using SolvaRen.API;

namespace SolvaRen.Win
{
    /// <summary>
    /// UserInfo.xaml 的交互逻辑
    /// </summary>
    public partial class UserInfo : Window
    {
        public bool isOK = false;

        public UserInfo()
        {
            InitializeComponent();
            // If the request fails, the constructor returns with isOK false. Callers check isOK
            // before calling ShowDialog.
            if (!APIUtil.getUserInfo())
            {
                return;
            }

            JObject data = APIUtil.userInfo;
            // For the 普通用户 plan the last part is an empty string, so no expiry line is shown;
            // every other plan gets a 会员到期时间 line from vipTime.
            msgInfo.Text = $"账户：{data["phone"]}\n" +
                $"注册时间：{data["createTime"]}\n" +
                $"今日已查：{data["todayCount"]}条\n" +
                $"剩余可查：{data["availableCount"]}条\n" +
                $"\n" +
                $"会员类型：{data["vipType"]["name"]}\n" +
                $"每日可查：{data["dayMaxCount"]}条\n" +
                $"是否开通错分/延误件判断：{((bool)data["vipType"]["useCuofen"] ? "已开通" : "未开通")}\n" +
                $"{(data["vipType"]["name"].ToString().Equals("普通用户") ? "" : $"会员到期时间：{data["vipTime"]}")}";

            isOK = true;
        }
    }
}
