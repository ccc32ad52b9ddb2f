using SolvaRen.Util;
using Xunit;

namespace SolvaRen.Tests
{
    [Collection("stub")]
    public class SmokeTests
    {
        [Fact]
        public void ConfigAndDatabase()
        {
            Assert.StartsWith("http://127.0.0.1:", Tool.getConfig("STO_URL"));
            Assert.Equal("1", SQLite.GetSingle("SELECT id FROM rule_config").ToString());
            var dt = SQLite.GetDataTable("SELECT * FROM task");
            Assert.Equal(typeof(long), dt.Columns["count"].DataType);
            Assert.Equal(typeof(string), dt.Columns["rate"].DataType);
        }
    }
}
