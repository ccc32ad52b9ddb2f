// Stand-in data: the waybill store behind the stand-in's couriers and cloud query service.
// Loaded from waybills.json beside the program; tests add their own waybills with Add.
using Newtonsoft.Json;

namespace SolvaRen.Stubs
{
    public class WaybillEvent
    {
        public string time;      // "yyyy-MM-dd HH:mm:ss", local time
        public string scanType;  // e.g. 收件, 到件, 派件, 签收, 代收
        public string text;
        public string province;
        public string city;
    }

    public class Waybill
    {
        public string number;
        public string courier;   // 申通, 中通, 圆通, 极兔, 顺丰 ... (the program's company names)
        public string phoneTail;
        public string weight;
        public List<WaybillEvent> events = new List<WaybillEvent>(); // oldest first
    }

    public static class WaybillStore
    {
        private static readonly Dictionary<string, Waybill> store = load();

        private static Dictionary<string, Waybill> load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "waybills.json");
            List<Waybill> list = File.Exists(path)
                ? JsonConvert.DeserializeObject<List<Waybill>>(File.ReadAllText(path))
                : new List<Waybill>();
            return list.ToDictionary(w => w.number);
        }

        public static void Add(Waybill waybill)
        {
            lock (store) store[waybill.number] = waybill;
        }

        /// <summary>The waybill of that number, or null when the store has none.</summary>
        public static Waybill Find(string number)
        {
            lock (store) return store.TryGetValue(number.Trim(), out Waybill w) ? w : null;
        }
    }
}
