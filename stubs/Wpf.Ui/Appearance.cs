// Stand-in for the WPF-UI library's accent handling (not served by any registry here).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public static class ApplicationAccentColorManager
{
    /// <summary>Puts the accent colour, and a brush of it, into the application's resources.</summary>
    public static void Apply(Color color, ApplicationTheme theme, bool systemGlassColor, bool updateAccent)
    {
        ResourceDictionary resources = Application.Current.Resources;
        resources["SystemAccentColor"] = color;
        resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(color);
    }
}
