namespace Stemtekst.Core.Persistence;

public static class AppPaths
{
    public static string AppDataRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stemtekst");

    /// <summary>Kept apart from <see cref="AppDataRoot"/> so the installer hooks can read the path without creating it.</summary>
    public static string EnsureAppDataRoot()
    {
        Directory.CreateDirectory(AppDataRoot);
        return AppDataRoot;
    }
}
