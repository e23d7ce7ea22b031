namespace ServiceStandIn;

internal static class SpeechServer
{
    public static void AddServices(IServiceCollection services)
    {
    }

    public static void Map(WebApplication app)
    {
    }
}
