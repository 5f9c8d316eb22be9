using Stemtekst.Core.Account;
using Stemtekst.Core.Feedback;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Settings;

namespace Stemtekst.App.Settings;

/// <summary>
/// Owns the one settings window: it is made on first open and only hidden when closed, so
/// reopening is instant and the view model (which the capture guard watches) lives for the app's lifetime.
/// </summary>
internal sealed class SettingsWindowController(
    ISettingsStore store,
    IAccountSession account,
    IIssueReporter issueReporter,
    IHotkeyCaptureSource captureSource) : IDisposable
{
    private SettingsWindow? window;

    public SettingsViewModel ViewModel { get; } = new(store, account, new IssueReportViewModel(issueReporter));

    public void Show()
    {
        this.window ??= new SettingsWindow(this.ViewModel, captureSource);
        this.window.Show();
        this.window.Activate();
    }

    public void Dispose()
    {
        this.window?.RequestRealClose();
        this.window = null;
    }
}
