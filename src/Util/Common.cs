/*
 * Static fields shared across the program with no locking. The main window's closing handler sets
 * close, and cookie is a single container that callers can pass to HttpUtil so requests share
 * session cookies.
 */
using System.Collections.Generic;
using System.Net;

namespace SolvaRen.Util
{
    /// <summary>
    /// 全局共享状态
    /// </summary>
    class Common
    {
        public static string userPhone = "";
        public static bool login = false;
        public static bool needUpdateRate = false;
        public static bool needUpdateComTable = false;
        public static bool close = false;
        public static List<string> runningTaskId = new List<string>();
        public static string ZHUZHUYUN_APPID = "";
        public static string ZHUZHUYUN_OUTERID = "";
        public static CookieContainer cookie = new CookieContainer();
    }
}
