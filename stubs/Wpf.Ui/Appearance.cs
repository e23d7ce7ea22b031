/*
 * Stand-in for WPF-UI's accent colour manager (Wpf.Ui.Appearance): puts the accent colour and its
 * brush into the application resources, where the stand-in controls' looks take it from.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The stand-in has the light theme only.</summary>
public enum ApplicationTheme { Light }

public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Sets "SystemAccentColor" and "SystemAccentColorPrimaryBrush" in Application.Current.Resources.
    /// There is one (light) theme and no glass colour here, so the last three arguments change nothing.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme, bool systemGlassColor, bool updateAccent)
    {
        if (Application.Current is null) return;
        var brush = new SolidColorBrush(systemAccent);
        brush.Freeze();
        Application.Current.Resources["SystemAccentColor"] = systemAccent;
        Application.Current.Resources["SystemAccentColorPrimaryBrush"] = brush;
    }
}
