namespace SolvaRen.Stubs
{
    public static class AccountApi
    {
        public static void Map(WebApplication app, string aliState) { }
    }
}
