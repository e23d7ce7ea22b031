/*
 * One entry of a microphone or system-output combo box: the endpoint id ("null" for none) and
 * the name shown.
 */
namespace ZalreLia.UI.Settings;

internal sealed record AudioDeviceOption(string Id, string Name)
{
    public override string ToString() => Name;
}
