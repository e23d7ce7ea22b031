/*
 * Picks the stream setup profile for a panel: Standard or Reception.
 */
namespace ZalreLia.UI.Panels;

internal enum PanelStreamInitializationProfile
{
    Standard,
    Reception
}
