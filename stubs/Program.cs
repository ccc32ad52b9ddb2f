// Stand-in server (not the real services): plays, on this machine, the account server, the cloud
// query service and the couriers' tracking APIs that the program calls. Each part keeps its own
// state in memory; the waybills come from waybills.json and from tests.
// Start: dotnet run --project stubs [-- --urls http://127.0.0.1:5080] [--ali-state 1]
namespace SolvaRen.Stubs
{
    public static class StubServer
    {
        /// <summary>Starts the stand-in on url and returns once it listens.</summary>
        public static WebApplication Start(string url, string aliState = "1")
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.Urls.Add(url);
            AccountApi.Map(app, aliState);
            CloudApi.Map(app);
            CourierApi.Map(app);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080", aliState = "1";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls") url = args[i + 1];
                if (args[i] == "--ali-state") aliState = args[i + 1];
            }
            WebApplication app = Start(url, aliState);
            Console.WriteLine("stand-in listening on " + url);
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }
    }
}
