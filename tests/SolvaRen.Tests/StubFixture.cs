/*
 * Starts StubServer in-process on a loopback port and points every courier and API endpoint
 * setting at it, so all tests in the "stub" collection share one server and one fresh temporary
 * SQLite database. xUnit builds one StubFixture before the collection's first test and disposes it
 * after the last. The assembly attribute runs test classes one after another, which matters
 * because the fixture writes process-wide settings and static fields that every test reads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using SolvaRen.API;
using SolvaRen.Stubs;
using SolvaRen.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaRen.Tests
{
    /// <summary>
    /// Starts the stand-in in-process on a free loopback port, points the endpoint settings at it
    /// with the program's own Tool.saveConfig, and gives the run its own database file.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public readonly string Url;
        private readonly WebApplication app;

        public StubFixture()
        {
            // Port 0 asks the OS for a free port; the listener is then stopped so StubServer can
            // bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            app = StubServer.Start(Url);

            Tool.saveConfig("API_URL", Url + "/api");
            Tool.saveConfig("ZHUZHUYUN_URL", Url);
            Tool.saveConfig("STO_URL", Url + "/gateway/link.do");
            Tool.saveConfig("JT_URL", Url + "/webopenplatformapi/api/logistics/trace");
            Tool.saveConfig("YTO_URL", Url + "/service/waybill_query/v1");
            Tool.saveConfig("ZTO_URL", Url + "/zto.merchant.waybill.track.query");
            Tool.saveConfig("ZTO_PROXY", Url);
            Tool.saveConfig("ALI_URL", Url);
            APIUtil.comUrl = Url + "/api";
            // A new file name per run means rules and task tables from earlier runs are never
            // seen.
            SQLite.dbPath = Path.Combine(Path.GetTempPath(), "solvaren-test-" + Guid.NewGuid().ToString("N") + ".db");
        }

        public void Dispose()
        {
            Common.close = true;
            app.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }
}
