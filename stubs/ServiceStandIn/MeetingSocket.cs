namespace ServiceStandIn;

internal static class MeetingSocket
{
    public static void Map(WebApplication app)
    {
    }
}
