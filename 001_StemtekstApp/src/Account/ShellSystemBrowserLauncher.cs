using System.Diagnostics;
using Stemtekst.Core.Account;

namespace Stemtekst.App.Account;

/// <summary>Opens the user's default browser, where they may already be signed in with the provider.</summary>
internal sealed class ShellSystemBrowserLauncher : ISystemBrowserLauncher
{
    public void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
