/*
 * Win32 functions the app calls directly: bringing the running instance's window to the front,
 * asking WinINet whether the machine is online, and reading the current user's Internet Explorer
 * (WinHTTP) proxy configuration.
 */
using System.Runtime.InteropServices;

namespace ZalreLia.Infrastructure.Windows;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("wininet.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

    [DllImport("winhttp.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAutoDetect;
        public string lpszAutoConfigUrl;
        public string lpszProxy;
        public string lpszProxyBypass;
    }
}
