namespace ServiceStandIn;

internal static class S3Store
{
    public static void Map(WebApplication app)
    {
    }
}
