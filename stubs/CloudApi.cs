namespace SolvaRen.Stubs
{
    public static class CloudApi
    {
        public static void Map(WebApplication app) { }
    }
}
