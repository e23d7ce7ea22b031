/*
 * Maps the configured Windows theme mode to app and element themes, forcing 0 on systems older
 * than Windows 11.
 */
using System;
using ZalreLia.Contanst;
using ZalreLia.Interop.Microsoft.UI.Xaml;

namespace ZalreLia.Support
{
    public class Win10Support
    {
        /// <summary>
        /// Evaluated once, when the class is first used.
        /// </summary>
        private static bool isWin11OrHigher = NativeUtilities.Version.IsWindows11OrHigher();

        public static AppicationTheme AppTheme => ThemeModeToAppTheme(AppConfig.AppSettings.TranslateWindowsThemeMode);

        public static ElementTheme[] ArrayElementThemes => [ElementTheme.Dark, ElementTheme.Light];
        public static ElementTheme AppElementTheme => AppThemeToElementTheme(AppTheme);

        public static AppicationTheme ThemeModeToAppTheme(WindowsThemeMode mode)
        {
            // The direct cast relies on WindowsThemeMode and AppicationTheme sharing numeric
            // values.
            return isWin11OrHigher ? (AppicationTheme)mode : 0;
        }
        public static ElementTheme AppThemeToElementTheme(AppicationTheme appTheme)
        {
            // High contrast maps to Dark; Unknown and any unlisted value fall back to Default.
            return appTheme switch
            {
                AppicationTheme.Unknown =>  ElementTheme.Default,
                AppicationTheme.Dark => ElementTheme.Dark,
                AppicationTheme.Light => ElementTheme.Light,
                AppicationTheme.HighContrast => ElementTheme.Dark,
                _ => ElementTheme.Default,
            };
        }
    }
}
