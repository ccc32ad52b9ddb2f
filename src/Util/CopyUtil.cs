/*
 * Only what Json.NET serializes survives the copy, and T need not be the source's type.
 */
using Newtonsoft.Json;

namespace SolvaRen.Util
{
    static class CopyUtil
    {
        /// <summary>
        /// 通过 JSON 序列化深拷贝
        /// </summary>
        public static T Copy<T>(this object obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }
    }
}
