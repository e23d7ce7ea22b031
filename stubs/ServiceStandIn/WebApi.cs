namespace ServiceStandIn;

internal static class WebApi
{
    public static void Map(WebApplication app)
    {
    }
}
