namespace ServiceStandIn;

internal static class TranslationAndAi
{
    public static void Map(WebApplication app)
    {
    }
}
