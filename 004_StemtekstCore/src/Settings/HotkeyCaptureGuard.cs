/*
 * Mirrors the settings view model's IsCapturing flag onto the orchestrator's HotkeysSuppressed for
 * the guard's lifetime. The constructor copies the current value and subscribes, and each
 * IsCapturing change notification copies it again. Dispose unsubscribes and sets suppression to
 * false, so the hotkeys are not left off once the guard is gone, even if capture was still open.
 */
using System.ComponentModel;
using Stemtekst.Core.Recording;

namespace Stemtekst.Core.Settings;

/// <summary>Keeps the live hotkeys from starting a dictation while the settings window records a chord.</summary>
public sealed class HotkeyCaptureGuard : IDisposable
{
    private readonly SettingsViewModel viewModel;
    private readonly IDictationOrchestrator orchestrator;

    public HotkeyCaptureGuard(SettingsViewModel viewModel, IDictationOrchestrator orchestrator)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(orchestrator);
        this.viewModel = viewModel;
        this.orchestrator = orchestrator;
        viewModel.PropertyChanged += this.OnPropertyChanged;
        orchestrator.HotkeysSuppressed = viewModel.IsCapturing;
    }

    public void Dispose()
    {
        this.viewModel.PropertyChanged -= this.OnPropertyChanged;
        this.orchestrator.HotkeysSuppressed = false;
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.IsCapturing))
        {
            this.orchestrator.HotkeysSuppressed = this.viewModel.IsCapturing;
        }
    }
}
