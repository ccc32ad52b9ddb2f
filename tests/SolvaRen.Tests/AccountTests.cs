/*
 * Runs APIUtil's account calls against the local server: registration and password reset with the
 * texted code, sign-in and sign-out, the cloud keys and config remarks, the daily search quota,
 * and the plan, pay and order calls. NewUser and SignIn are also used by CloudTests and
 * CourierTests. Both clear APIUtil.cookie first, and SignIn stores the returned token in the
 * static APIUtil.token that later calls read.
 */
using System;
using Newtonsoft.Json.Linq;
using SolvaRen.API;
using SolvaRen.Stubs;
using SolvaRen.Util;
using Xunit;

namespace SolvaRen.Tests
{
    /// <summary>
    /// Test classes in the one xUnit collection "stub" run one after another, not in parallel,
    /// which the shared static APIUtil.cookie and token need.
    /// </summary>
    [Collection("stub")]
    public class AccountTests
    {
        /// <summary>Registers a new user the way RegiterPage does, in a fresh session; returns the phone.</summary>
        internal static string NewUser(string password)
        {
            // Eight random digits from 10000000 to 99999999 give an 11-digit number such as
            // 13912345678, so repeated runs against a running server seldom hit a phone that is
            // already registered.
            string phone = "139" + Random.Shared.Next(10000000, 100000000);
            APIUtil.cookie = null;
            Assert.True((bool)APIUtil.registerPhoneCode(phone)["success"]);
            Assert.True((bool)APIUtil.register(AccountApi.TextedCode(phone), phone, password)["success"]);
            return phone;
        }

        /// <summary>Signs in as LoginPage.loginTask does, in a fresh session.</summary>
        internal static void SignIn(string phone, string password)
        {
            APIUtil.cookie = null;
            JObject res = APIUtil.login(phone, password);
            Assert.True((bool)res["success"], (string)res["message"]);
            // Later calls, such as getZhuZhuYunKey and the getUserInfo post in
            // PlansUnpaidPayAndNoOrders, send this token.
            APIUtil.token = res["data"]["token"].ToString();
        }

        [Fact]
        public void SignInWithRightAndWrongPassword()
        {
            string phone = NewUser("secret1");
            APIUtil.cookie = null;
            JObject wrong = APIUtil.login(phone, "secret2");
            Assert.False((bool)wrong["success"]);
            Assert.Contains("密码", (string)wrong["message"]);
            // NewUser produces only 139 numbers and RegisterWithTextedCode only 138 numbers, so no
            // test here registers this 130 number.
            JObject unknown = APIUtil.login("13000000000", "secret1");
            Assert.False((bool)unknown["success"]);
            Assert.Contains("未注册", (string)unknown["message"]);
            Assert.False(APIUtil.getZhuZhuYunKey()); // not signed in

            SignIn(phone, "secret1");
            // After this succeeds, both cloud ids must be non-empty; CloudTests sends them with
            // every cloud post.
            Assert.True(APIUtil.getZhuZhuYunKey());
            Assert.NotEqual("", Common.ZHUZHUYUN_APPID);
            Assert.NotEqual("", Common.ZHUZHUYUN_OUTERID);
            Assert.NotEqual("", APIUtil.getConfigKeyRemark("登录界面左边内容"));
            Assert.NotEqual("", APIUtil.getConfigKeyRemark("登录界面右边内容"));
            // An unknown key yields an empty string, not an exception.
            Assert.Equal("", APIUtil.getConfigKeyRemark("no such key"));
            Assert.Equal("1", APIUtil.AliState());

            // Signing out ends the session.
            APIUtil.loginOut();
            Assert.False(APIUtil.getZhuZhuYunKey());
        }

        [Fact]
        public void RegisterWithTextedCode()
        {
            string phone = "138" + Random.Shared.Next(10000000, 100000000);
            APIUtil.cookie = null;
            Assert.True((bool)APIUtil.registerPhoneCode(phone)["success"]);
            string code = AccountApi.TextedCode(phone);
            // Picks a code that surely differs from the issued one: 222222 if the code is 111111,
            // otherwise 111111.
            JObject wrong = APIUtil.register(code == "111111" ? "222222" : "111111", phone, "secret1");
            Assert.False((bool)wrong["success"]);
            Assert.Contains("验证码", (string)wrong["message"]);
            Assert.True((bool)APIUtil.register(code, phone, "secret1")["success"]);
            SignIn(phone, "secret1");
        }

        [Fact]
        public void ResetPasswordWithTextedCode()
        {
            string phone = NewUser("before1");
            APIUtil.cookie = null;
            Assert.True((bool)APIUtil.forgetPhoneCode(phone)["success"]);
            string code = AccountApi.TextedCode(phone);
            JObject wrong = APIUtil.forget(code == "111111" ? "222222" : "111111", phone, "after12");
            Assert.False((bool)wrong["success"]);
            Assert.Contains("验证码", (string)wrong["message"]);
            Assert.True((bool)APIUtil.forget(code, phone, "after12")["success"]);

            Assert.False((bool)APIUtil.login(phone, "before1")["success"]);
            SignIn(phone, "after12");
        }

        [Fact]
        public void SearchLogSpendsQuotaAndIsRefusedPastIt()
        {
            SignIn(NewUser("secret1"), "secret1");
            // Splits the quota so the second call overshoots by one. With a quota of 100, half is
            // 50, so asking for 51 is refused with 50 left, exactly 50 is accepted, and a further
            // 1 is refused at zero. The refused call spends nothing, or the third call would fail.
            int half = AccountApi.DailyQuota / 2;
            Assert.True((bool)APIUtil.pushSearchOrderLog(half, "顺丰", "A\n", "1234")["success"]);
            JObject over = APIUtil.pushSearchOrderLog(AccountApi.DailyQuota - half + 1, "顺丰", "A\n", "1234");
            Assert.False((bool)over["success"]);
            Assert.Contains("剩余", (string)over["message"]);
            Assert.True((bool)APIUtil.pushSearchOrderLog(AccountApi.DailyQuota - half, "顺丰", "A\n", "1234")["success"]);
            Assert.False((bool)APIUtil.pushSearchOrderLog(1, "顺丰", "A\n", "1234")["success"]);
        }

        [Fact]
        public void PlansUnpaidPayAndNoOrders()
        {
            SignIn(NewUser("secret1"), "secret1");
            JObject menu = APIUtil.getVipMenu();
            Assert.True((bool)menu["success"]);
            JObject plan = (JObject)menu["data"][0];
            Assert.NotNull(plan["name"]);
            Assert.NotNull(plan["price"]);

            // A real plan id with amount "0", then plan id "0" with a custom amount; both must
            // succeed, and the code URL must point at a local address.
            JObject pay = APIUtil.vipPay("微信", plan["id"].ToString(), "0");
            Assert.True((bool)pay["success"]);
            Assert.StartsWith("http://127.0.0.1:", pay["data"]["codeUrl"].ToString());
            Assert.True((bool)APIUtil.vipPay("支付宝", "0", "12.5")["success"]);   // custom amount

            JObject orders = APIUtil.getVipOrder();
            Assert.True((bool)orders["success"]);
            Assert.Empty(orders["data"]);

            // Nothing was paid, so the user stays 普通用户 (read as APIUtil.getUserInfo reads it).
            JObject info = APIUtil.JsonUrl(APIUtil.comUrl + "/getUserInfo", "POST", new JObject { ["token"] = APIUtil.token }, APIUtil.getCookie());
            APIUtil.userInfo = (JObject)info["data"];
            Assert.False(Tool.isVip());
            Assert.False(Tool.isUseCuoFen());
            Assert.Equal(AccountApi.DailyQuota, (int)APIUtil.userInfo["availableCount"]);
        }
    }
}
