namespace SolvaRen.Stubs
{
    public static class CourierApi
    {
        public static void Map(WebApplication app) { }
    }
}
