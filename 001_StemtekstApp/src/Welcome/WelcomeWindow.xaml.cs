using System.Windows;
using Stemtekst.Core.Settings;
using Wpf.Ui.Controls;

namespace Stemtekst.App.Welcome;

/// <summary>
/// The first-run welcome window — the app's front door. Walks a new user
/// through setup in a fixed, non-skippable order: a sign-in prompt, the
/// launch-on-startup preference, and the microphone + try-it steps.
///
/// <para>Closing it — taskbar close button, Alt+F4, or the Continue button on
/// the final step — is the dismissal signal: the dismissal callback fires
/// once, and the window hides rather than closing unless
/// <see cref="RequestRealClose"/> was used.</para>
/// </summary>
internal sealed partial class WelcomeWindow : FluentWindow
{
    private const string MicPrivacySettingsUri = "ms-settings:privacy-microphone";

    private readonly WelcomeViewModel viewModel;
    private readonly Action onDismiss;
    private readonly Action<string> launchSettings;
    /// <summary>
    /// Never reset, so hiding and later re-showing the window does not report dismissal again.
    /// </summary>
    private bool dismissed;
    private bool closingForReal;

    internal WelcomeWindow(WelcomeViewModel viewModel, Action onDismiss)
        : this(viewModel, onDismiss, LaunchViaShell)
    {
    }

    /// <summary>
    /// Test seam: the real seam is the delegate that opens a settings URI. The
    /// production window opens these via shell execute; the VM tests just
    /// verify delegation without firing the process.
    /// </summary>
    internal WelcomeWindow(
        WelcomeViewModel viewModel,
        Action onDismiss,
        Action<string> launchSettings)
    {
        // Arguments are checked before any event is hooked, so a bad argument leaves nothing
        // subscribed.
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(onDismiss);
        ArgumentNullException.ThrowIfNull(launchSettings);

        this.viewModel = viewModel;
        this.onDismiss = onDismiss;
        this.launchSettings = launchSettings;

        this.InitializeComponent();
        this.DataContext = viewModel;

        viewModel.PropertyChanged += this.OnViewModelPropertyChanged;

        // Auto-focus: the test-dictation field needs keyboard focus the
        // moment it appears, with no Tab press. Done each time the field
        // becomes visible — WPF's focus system requires the element to be
        // realized and visible before Focus() actually lands keyboard focus on it.
        this.SampleTextBox.IsVisibleChanged += this.OnSampleFieldVisibleChanged;

        this.Closing += this.OnClosing;
    }

    /// <summary>
    /// Dismisses the window for real. Sets the flag so the
    /// <see cref="Closing"/> → hide intercept doesn't veto the close.
    /// </summary>
    internal void RequestRealClose()
    {
        // Must be set before Close(), because OnClosing reads it synchronously during that call.
        this.closingForReal = true;
        this.Close();
    }

    /// <summary>
    /// Test seam: focuses the test-dictation field directly, without needing
    /// a visibility change.
    /// </summary>
    internal void InvokeTryNow()
    {
        this.FocusSampleField();
    }

    /// <summary>
    /// Re-focuses the test-dictation field whenever it transitions to visible
    /// (i.e. on entering the try-it step). WPF's focus system silently drops a
    /// Focus() call if the element isn't realized AND visible at the time;
    /// this hooks the visibility transition so the focus actually lands.
    /// </summary>
    private void OnSampleFieldVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this.SampleTextBox.IsVisible)
        {
            // Dispatch at Input priority so layout has settled before we ask
            // for focus — the visibility-changed event fires early enough that
            // a synchronous Focus() sometimes silently no-ops.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(this.FocusSampleField));
        }
    }

    private void FocusSampleField()
    {
        // A dispatched call can run after the field has been hidden again by a quick step change,
        // and InvokeTryNow calls this directly.
        if (!this.SampleTextBox.IsVisible)
        {
            return;
        }

        this.SampleTextBox.Focus();
        // IsSampleFieldFocused reads IsKeyboardFocused, so keyboard focus is requested explicitly
        // as well as through Focus().
        System.Windows.Input.Keyboard.Focus(this.SampleTextBox);
    }

    /// <summary>
    /// Test seam for asserting the auto-focus landed.
    /// </summary>
    internal bool IsSampleFieldFocused => this.SampleTextBox.IsKeyboardFocused;

    /// <summary>
    /// Click handlers must return void. An exception from SignInAsync surfaces on the dispatcher.
    /// </summary>
    private async void OnSignInClick(object sender, RoutedEventArgs e) =>
        await this.viewModel.SignInAsync();

    private void OnBackClick(object sender, RoutedEventArgs e) =>
        this.viewModel.GoBack();

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // On the final step Continue means "finish" — close the window, which
        // fires the dismissal callback and which the Closing intercept turns
        // into a hide. On any other step Continue just moves forward.
        if (this.viewModel.IsLastStep)
        {
            // closingForReal is false here, so this close becomes a hide.
            this.Close();
            return;
        }

        this.viewModel.GoNext();
    }

    private void OnOpenMicSettingsClick(object sender, RoutedEventArgs e) =>
        this.launchSettings.Invoke(MicPrivacySettingsUri);

    private void OnAcknowledgeAccessClick(object sender, RoutedEventArgs e) =>
        this.viewModel.AcknowledgeAccessGranted();

    /// <summary>
    /// Steps crossfade rather than snap: each <c>Step</c> change runs one
    /// opacity animation on the shared step host — 140 ms ease-out.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WelcomeViewModel.Step))
        {
            this.FadeInStep();
        }
    }

    private void FadeInStep()
    {
        var fade = new System.Windows.Media.Animation.DoubleAnimation(
            0d,
            1d,
            new Duration(TimeSpan.FromMilliseconds(140)))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
            },
        };

        // BeginAnimation replaces any running Opacity animation, so a rapid step change restarts
        // the fade from 0 instead of stacking.
        this.StepHost.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// UseShellExecute must be true: a URI is not an executable, and only the shell resolves the
    /// ms-settings protocol handler.
    /// </summary>
    private static void LaunchViaShell(string uri) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Dismissal can arrive from any close path — the taskbar button,
        // Alt+F4 and the final-step Continue all reach here. Fire the callback
        // unconditionally so dismissal is reliable.
        this.FireDismissOnce();

        // Don't let the welcome window destroy itself when closed — a close
        // means "out of the way," so it hides instead. RequestRealClose sets
        // closingForReal first, which lets the close through.
        if (this.closingForReal)
        {
            // The close proceeds, so this window instance is finished and cannot be reused.
            return;
        }

        // Cancelling keeps the window object alive. Once a WPF window has closed, it cannot be
        // shown again.
        e.Cancel = true;
        this.Hide();
    }

    private void FireDismissOnce()
    {
        if (this.dismissed)
        {
            return;
        }

        // The flag is set before the callback runs, so a callback that itself closes the window
        // (for example through RequestRealClose) re-enters OnClosing without firing dismissal a
        // second time.
        this.dismissed = true;
        this.onDismiss();
    }
}
