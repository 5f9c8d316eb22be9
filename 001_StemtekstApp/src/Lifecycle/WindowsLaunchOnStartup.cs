using System.IO;
using System.Runtime.InteropServices;
using Stemtekst.Core.Lifecycle;

namespace Stemtekst.App.Lifecycle;

/// <summary>Starts Stemtekst at login through a shortcut in the user's Startup folder.</summary>
internal sealed class WindowsLaunchOnStartup : ILaunchOnStartup
{
    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Stemtekst.lnk");

    public bool IsRegistered => File.Exists(ShortcutPath);

    public void SyncWith(bool enabled)
    {
        if (enabled)
        {
            // Rewritten every time, so the shortcut follows the executable if it has moved.
            CreateShortcut();
        }
        else
        {
            File.Delete(ShortcutPath);
        }
    }

    /// <summary>Called from the uninstall hook, which must not fail over a shortcut.</summary>
    public static void RemoveStartupShortcutOnUninstall()
    {
        try
        {
            File.Delete(ShortcutPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void CreateShortcut()
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("The executable's path is unknown.");
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(ShortcutPath);
            shortcut.TargetPath = exe;
            shortcut.Arguments = "--from-startup";
            shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
            shortcut.Save();
            Marshal.FinalReleaseComObject(shortcut);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
