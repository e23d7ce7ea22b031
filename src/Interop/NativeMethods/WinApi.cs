/*
 * Window message numbers that the caption board's WndProc hook (PanelStream.Window.cs) compares
 * against: the Win32 values of WM_GETMINMAXINFO, WM_WINDOWPOSCHANGING, WM_DISPLAYCHANGE,
 * WM_DPICHANGED, WM_SETTINGCHANGE and WM_HOTKEY.
 */
namespace ZalreLia.Interop.NativeMethods;

internal static class WinApi
{
    internal const int WM_GETMINMAXINFO = 0x0024;
    internal const int WM_WINDOWPOSCHANGING = 0x0046;
    internal const int WM_DISPLAYCHANGE = 0x007E;
    internal const int WM_SETTINGCHANGE = 0x001A;
    internal const int WM_DPICHANGED = 0x02E0;
}

internal static class UserMessages
{
    internal const int WM_HOTKEY = 0x0312;
}
