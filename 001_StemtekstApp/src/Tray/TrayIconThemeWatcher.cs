using Microsoft.Win32;

namespace Stemtekst.App.Tray;

/// <summary>
/// Follows whether the taskbar uses the light theme, so the tray icon can stay visible on it.
/// </summary>
internal sealed class TrayIconThemeWatcher : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public TrayIconThemeWatcher()
    {
        this.UsesLightTheme = ReadUsesLightTheme();
        SystemEvents.UserPreferenceChanged += this.OnUserPreferenceChanged;
    }

    public event EventHandler? Changed;

    public bool UsesLightTheme { get; private set; }

    public void Dispose() => SystemEvents.UserPreferenceChanged -= this.OnUserPreferenceChanged;

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        bool light = ReadUsesLightTheme();
        if (light == this.UsesLightTheme)
        {
            return;
        }

        this.UsesLightTheme = light;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    // The taskbar follows the system theme, not the apps' one; a missing value means dark.
    private static bool ReadUsesLightTheme()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("SystemUsesLightTheme") is int value && value != 0;
    }
}
