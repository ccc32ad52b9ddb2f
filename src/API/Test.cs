/*
 * A standalone console routine that posts a fixed JSON query to a signed web API through an HTTP
 * proxy and prints the reply. Main builds the body and attaches the app key and the digest from
 * GetSign as headers. It then waits for Enter before exiting.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SolvaRen.API
{
    class Test
    {

        public static async Task Main()
        {
            // 添加AppKey、AppSec
            String appKey = "YOUR_APP_KEY";
            String appSec = "YOUR_APP_SECRET";

            // 请求接口调用对应参数，此处保证格式为json格式
            String jsonStr = "{\"billCode\":\"000000000000000\",\"mobilePhone\":\"0000\"}";
            Console.WriteLine("开始测试");
            
            WebProxy proxy = new WebProxy("203.0.113.10", 12808);
            var handler = new HttpClientHandler()
            {
                Proxy = proxy,
                UseProxy = true,
            };
            using (HttpClient client = new HttpClient(handler))
            {
                using (StringContent content = new StringContent(jsonStr, Encoding.UTF8, "application/json"))
                {
                    // 添加应用和签名到报文头
                    content.Headers.Add("x-appKey", appKey);
                    // The digest is computed over the exact jsonStr text sent as the body, so
                    // changing the body after this line would make the signature stale.
                    string digest = GetSign(jsonStr, appKey, appSec);
                    content.Headers.Add("x-datadigest", digest);
                    HttpResponseMessage response = await client.PostAsync("https://japi.zto.com/zto.merchant.waybill.track.query", content);
                    // Throws on a non-2xx status, which skips printing the body.
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();
                    Console.WriteLine(responseBody);
                }
            }
            // Keeps the console window open until Enter is pressed.
            Console.ReadLine();
        }

        // 根据请求的数据和应用秘钥生成签名
        public static String GetSign(String content, String appKey, String appSec)
        {
            // Hashes the body followed by the secret with MD5. The 16-byte hash always encodes to
            // a 24-character Base64 string.
            string signStr = content + appSec;
            byte[] bs = Encoding.UTF8.GetBytes(signStr);
            using (MD5 md5 = MD5.Create())
            {
                byte[] md5Bs = md5.ComputeHash(bs);
                return Convert.ToBase64String(md5Bs);
            }
        }
    }
}
