using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Settings;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Stemtekst.App.Settings;

/// <summary>
/// The Preferences window: click-to-rebind hotkeys, account sign-in, launch on startup, crash
/// reporting and problem reports. It binds to the shared <see cref="SettingsViewModel"/>, which
/// decides whether a rebind is accepted. Closing hides it (so reopening is instant); the app calls
/// <see cref="RequestRealClose"/> to actually shut it down.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "XAML x:Name convention.")]
[SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global", Justification = "WPF x:Name fields are assigned by InitializeComponent.")]
internal sealed partial class SettingsWindow : FluentWindow
{
    private const string SavedMessage = "Lagret";

    private readonly SettingsViewModel viewModel;
    private readonly IHotkeyCaptureSource captureSource;
    private readonly DispatcherTimer savedTimer;

    private bool closingForReal;
    private bool capturing;
    private HotkeyCaptureTarget activeTarget;
    private string capturePrompt = string.Empty;

    internal SettingsWindow(SettingsViewModel viewModel, IHotkeyCaptureSource captureSource)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(captureSource);

        this.viewModel = viewModel;
        this.captureSource = captureSource;

        this.InitializeComponent();
        this.DataContext = viewModel;

        // The "Lagret" confirmation lingers briefly so the user sees their rebind accepted, then
        // the capture mode closes itself.
        this.savedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        this.savedTimer.Tick += this.OnSavedTick;

        captureSource.CaptureChanged += this.OnCaptureChanged;
        this.Deactivated += this.OnDeactivated;
        this.Closing += this.OnClosing;
        this.Closed += this.OnClosed;
    }

    /// <summary>
    /// Closes the window for real when the app is shutting down;
    /// otherwise closing just hides it so the next open is instant.
    /// </summary>
    internal void RequestRealClose()
    {
        this.closingForReal = true;
        this.Close();
    }

    /// <summary>
    /// Test hook: feeds a synthetic chord built by <see cref="HotkeyCapture.Build"/> through the same
    /// <see cref="SettingsViewModel.Commit"/> a real keystroke would reach, after entering dictate
    /// capture on the view model. Returns the chord so the caller can assert against it directly.
    /// </summary>
    internal HotkeyCaptureResult SimulateCapture(bool ctrl, bool shift, bool alt, bool win, string key)
    {
        // Only the view model enters capture; the window's rows and capturing flag stay untouched.
        this.viewModel.BeginCapture(HotkeyCaptureTarget.Dictate);
        HotkeyCaptureResult chord = HotkeyCapture.Build(ctrl, shift, alt, win, key);
        this.viewModel.Commit(chord);
        return chord;
    }

    /// <summary>
    /// Test hook: puts the window into dictate or translate capture mode, exactly as its own
    /// rebind button does (<see cref="BeginCaptureMode"/>).
    /// </summary>
    internal void EnterCaptureMode(HotkeyCaptureTarget target) => this.BeginCaptureMode(target);

    internal bool IsCapturing => this.capturing;

    private void OnRebindDictateClick(object sender, RoutedEventArgs e) => this.BeginCaptureMode(HotkeyCaptureTarget.Dictate);

    private void OnRebindTranslateClick(object sender, RoutedEventArgs e) => this.BeginCaptureMode(HotkeyCaptureTarget.Translate);

    private async void OnSignInClick(object sender, RoutedEventArgs e) => await this.viewModel.SignInAsync();

    private async void OnSignOutClick(object sender, RoutedEventArgs e) => await this.viewModel.SignOutAsync();

    private void OnCancelCaptureClick(object sender, RoutedEventArgs e) => this.ExitCaptureMode();

    private void OnReportProblemClick(object sender, RoutedEventArgs e)
    {
        // Scrolls the panel into view first in case the window is short enough to hide it.
        this.IssueReportSection.BringIntoView();
        this.IssueReportPanel.FocusInput();
    }

    /// <summary>
    /// Puts the window into capture mode for <paramref name="target"/>: the normal row swaps for
    /// the capture row, whose label shows the target's prompt. Keystrokes from here on route
    /// through the shared capture source instead.
    /// </summary>
    private void BeginCaptureMode(HotkeyCaptureTarget target)
    {
        // Switching targets mid-capture tears down the other row first, so only one capture row is
        // ever visible and the source restarts cleanly.
        if (this.capturing)
        {
            this.ExitCaptureMode();
        }

        this.activeTarget = target;
        this.capturing = true;
        this.viewModel.BeginCapture(target);
        // The prompt is cached because a rejected commit rewrites CaptureMessage with the
        // rejection text; each new snapshot restores this prompt.
        this.capturePrompt = this.viewModel.CaptureMessage;

        (Grid viewRow, Grid captureRow, ItemsControl liveChips, TextBlock message, System.Windows.Shapes.Path savedCheck) = this.Rows(target);
        viewRow.Visibility = Visibility.Collapsed;
        captureRow.Visibility = Visibility.Visible;
        liveChips.ItemsSource = Array.Empty<string>();
        SetMessageError(message, false);
        message.Text = this.capturePrompt;
        savedCheck.Visibility = Visibility.Hidden;

        // The source starts only after the row is set up, so the first snapshot finds the capture
        // row visible and the chips empty.
        this.captureSource.BeginCapture();
    }

    private void ExitCaptureMode()
    {
        // Stopping the timer keeps a pending "Lagret" tick from ending a capture that started
        // after it. The source and view model are reset even when not capturing, so this method
        // can be called repeatedly.
        this.savedTimer.Stop();
        this.captureSource.EndCapture();

        // Rows are swapped back only while capturing, because activeTarget may be stale or still
        // at its default.
        if (this.capturing)
        {
            (Grid viewRow, Grid captureRow, _, _, _) = this.Rows(this.activeTarget);
            captureRow.Visibility = Visibility.Collapsed;
            viewRow.Visibility = Visibility.Visible;
        }

        this.capturing = false;
        this.viewModel.CancelCapture();
    }

    private void OnCaptureChanged(object? sender, HotkeyCaptureEventArgs e)
    {
        // The capture source may raise CaptureChanged off the UI thread, so the handler re-queues
        // itself on the dispatcher and does all UI work there.
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.BeginInvoke(() => this.OnCaptureChanged(sender, e));
            return;
        }

        // Snapshots queued before capture ended can still arrive afterwards; they are dropped here
        // rather than redrawing a row that is already gone.
        if (!this.capturing)
        {
            return;
        }

        HotkeyCaptureSnapshot snapshot = e.Snapshot;
        if (snapshot.Cancelled)
        {
            this.ExitCaptureMode();
            return;
        }

        // Live chips show the modifiers held plus whatever non-modifier key is down right now.
        (_, _, ItemsControl liveChips, TextBlock message, System.Windows.Shapes.Path savedCheck) = this.Rows(this.activeTarget);
        liveChips.ItemsSource = HotkeyCapture.Keys(snapshot.Ctrl, snapshot.Shift, snapshot.Alt, snapshot.Win, snapshot.NonModifier);
        SetMessageError(message, false);
        message.Text = this.capturePrompt;
        savedCheck.Visibility = Visibility.Hidden;

        // Snapshots without a commit request only refresh the chips and prompt.
        if (snapshot.CommitRequested)
        {
            this.TryCommit(
                HotkeyCapture.Build(
                    snapshot.Ctrl,
                    snapshot.Shift,
                    snapshot.Alt,
                    snapshot.Win,
                    snapshot.NonModifier));
        }
    }

    private void TryCommit(HotkeyCaptureResult result)
    {
        bool committed = this.viewModel.Commit(result);
        (_, _, ItemsControl liveChips, TextBlock message, System.Windows.Shapes.Path savedCheck) = this.Rows(this.activeTarget);

        if (committed)
        {
            // Show "Lagret" with the check before the capture row gives way to the normal row.
            this.captureSource.EndCapture();
            liveChips.ItemsSource = Array.Empty<string>();
            SetMessageError(message, false);
            message.Text = SavedMessage;
            savedCheck.Visibility = Visibility.Visible;
            // Stop then Start restarts the full interval when a commit lands while the timer is
            // already running.
            this.savedTimer.Stop();
            this.savedTimer.Start();
        }
        else
        {
            // A rejected chord keeps capture mode open and shows the view model's reason in the
            // alert brush until the next snapshot resets it.
            SetMessageError(message, true);
            message.Text = this.viewModel.CaptureMessage;
            savedCheck.Visibility = Visibility.Hidden;
        }
    }

    private void OnSavedTick(object? sender, EventArgs e)
    {
        // DispatcherTimer repeats, so it is stopped to make the confirmation fire once.
        this.savedTimer.Stop();
        this.ExitCaptureMode();
    }

    private static void SetMessageError(TextBlock message, bool isError)
    {
        // A resource reference rather than a fixed brush keeps the colour following theme changes,
        // and it replaces the DynamicResource set in XAML.
        message.SetResourceReference(
            TextBlock.ForegroundProperty,
            isError ? "IsfjellAlertBrush" : "IsfjellInkBrush");
    }

    /// <summary>
    /// Returns the normal row, capture row, live-chips panel, capture message and saved
    /// checkmark for the given hotkey target.
    /// </summary>
    private (Grid ViewRow, Grid CaptureRow, ItemsControl LiveChips, TextBlock Message, System.Windows.Shapes.Path SavedCheck) Rows(HotkeyCaptureTarget target) =>
        target == HotkeyCaptureTarget.Dictate
            ? (this.DictateViewRow, this.DictateCaptureRow, this.DictateLiveChips, this.DictateCaptureMessage, this.DictateSavedCheck)
            : (this.TranslateViewRow, this.TranslateCaptureRow, this.TranslateLiveChips, this.TranslateCaptureMessage, this.TranslateSavedCheck);

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Losing activation ends capture, so a half-finished rebind isn't left waiting in a window
        // the user has left.
        if (this.capturing)
        {
            this.ExitCaptureMode();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (this.closingForReal)
        {
            return;
        }

        // Capture is ended before hiding so the next open starts on the normal rows.
        e.Cancel = true;
        this.ExitCaptureMode();
        this.Hide();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The capture source outlives this window, so its handler is removed here to release the
        // window.
        this.savedTimer.Stop();
        this.savedTimer.Tick -= this.OnSavedTick;
        this.captureSource.CaptureChanged -= this.OnCaptureChanged;
        this.Deactivated -= this.OnDeactivated;
        this.Closing -= this.OnClosing;
        this.Closed -= this.OnClosed;
    }
}
