using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Stemtekst.App.Account;
using Stemtekst.App.Bubble;
using Stemtekst.App.Clipboard;
using Stemtekst.App.Feedback;
using Stemtekst.App.Lifecycle;
using Stemtekst.App.Logging;
using Stemtekst.App.Recording;
using Stemtekst.App.Settings;
using Stemtekst.App.TextInjection;
using Stemtekst.App.Tray;
using Stemtekst.App.Updates;
using Stemtekst.App.Welcome;
using Stemtekst.Audio;
using Stemtekst.Core.Account;
using Stemtekst.Core.Account.OAuth;
using Stemtekst.Core.Audio;
using Stemtekst.Core.Bubble;
using Stemtekst.Core.Clipboard;
using Stemtekst.Core.CrashReporting;
using Stemtekst.Core.Feedback;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Lifecycle;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Recording;
using Stemtekst.Core.TextInjection;
using Stemtekst.Core.Transcribe;
using Stemtekst.Core.Settings;
using Stemtekst.Core.Updates;
using Stemtekst.Hotkey;
using Velopack;
using Wpf.Ui.Appearance;

namespace Stemtekst.App;

/// <summary>
/// Application entry point. Owns the generic .NET host, which constructs the
/// long-lived dictation services through dependency injection, and the
/// Stemtekst.Core settings store. The bubble, tray, settings window and welcome
/// window are resolved on the UI thread after the host starts.
/// </summary>
public partial class App : System.Windows.Application
{
    private IHost? host;
    private SingleInstanceGate? gate;
    private SecondLaunchSignal? activationSignal;
    private TrayController? tray;

    // Set in OnStartup, so OnExit can unsubscribe the settings-changed
    // handler and reach the bubble / window controllers without a locator.
    private JsonSettingsStore? settingsStore;
    private IBubbleController? bubble;
    private SettingsWindowController? settingsWindow;
    private WelcomeWindowController? welcomeWindow;
    private IHotkeyHook? hotkeyHook;
    private IDictationOrchestrator? orchestrator;
    private HotkeyCaptureGuard? captureGuard;
    private SystemLifecycleWatcher? lifecycleWatcher;
    private ILaunchOnStartup? launchOnStartup;
    private EventHandler? settingsChangedHandler;
    private IUpdateService? updateService;

    /// <summary>
    /// Brand-teal accent, applied at <see cref="OnStartup"/> for every window
    /// hosted in this process.
    /// </summary>
    private static readonly Color BrandAccent = Color.FromRgb(0x15, 0x78, 0x8E);

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run its process hooks before any other code: installer
        // lifecycle invocations exit inside Build().Run().
        VelopackApp.Build()
            .SetArgs(args)
            .SetAutoApplyOnStartup(true)
            .OnAfterInstallFastCallback(_ => ClearLocalUserData())
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Uninstall must remove the login shortcut here; once the files are gone a
                // leftover entry would point at a missing executable.
                WindowsLaunchOnStartup.RemoveStartupShortcutOnUninstall();
                ClearLocalUserData();
            })
            .Run();

        // Reached only for a normal launch; installer hook invocations have already exited inside
        // Run().
        App app = new();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Order matters: the store -> reporting switch -> logger chain must
        // finish first, then the single-instance gate (so a second launch is
        // refused before it touches the host), then the host and the wiring
        // that depends on it.
        settingsStore = new JsonSettingsStore(AppPaths.EnsureAppDataRoot());
        // The switch reads the persisted store, so the logger built from it can decide whether
        // crash reporting is on before any service starts.
        PersistedCrashReportingSwitch reportingSwitch = new(settingsStore);

        // Build the logger up front so the host logs through it (UseSerilog
        // below) and the services that want a Serilog handle get the very
        // same instance. It is also installed as the process-wide
        // Serilog.Log.Logger for the static facade.
        Serilog.Core.Logger serilogLogger = SerilogBootstrap.Build(reportingSwitch);
        // Set before the exception handlers are attached, so a fault raised during the rest of
        // startup is logged through the configured pipeline.
        Log.Logger = serilogLogger;

        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // The second-launch channel opens first so that when the single-instance gate below
        // refuses this launch it can nudge the running instance to surface before we exit.
        // Open failures just mean a second launch quietly exits - log and continue.
        try
        {
            activationSignal = new SecondLaunchSignal();
        }
        catch (Exception openFailure)
        {
            Log.Warning(openFailure, "Could not open the second-launch activation channel; " +
                                     "a second launch will exit silently");
        }

        gate = new SingleInstanceGate();
        // Only one process holds the gate. A refused launch shuts down before the host is built,
        // so it never resolves the hotkey hook, tray or stores that the running instance already
        // owns.
        if (!gate.TryAcquire())
        {
            // Null when the channel failed to open; the second launch then exits without surfacing
            // the running instance.
            activationSignal?.Raise();
            Log.Information("Second instance detected - asked the running instance to surface, exiting this one");
            Shutdown(exitCode: 0);
            return;
        }

        ApplicationAccentColorManager.Apply(BrandAccent, ApplicationTheme.Light, false, false);

        // Reuse the settings store built up front rather than constructing a second JsonSettingsStore.
        JsonSettingsStore store = settingsStore;
        host = Host.CreateDefaultBuilder()
            // Route Microsoft.Extensions.Logging through the same Serilog
            // pipeline as the direct Serilog calls; dispose our logger with the
            // host.
            .UseSerilog(logger: serilogLogger, dispose: true)
            .ConfigureServices(services =>
            {
                // Registering the existing store instance lets services request
                // the interface without re-deriving the app-data path.
                services.AddSingleton<ISettingsStore>(store);
                services.AddSingleton<ITranscriptHistoryStore>(_ =>
                    new JsonTranscriptHistoryStore(AppPaths.EnsureAppDataRoot()));
                services.AddSingleton<ICrashReportingSwitch>(reportingSwitch);
                // The gate instance already acquired above is shared rather than creating a second
                // one that would fail to acquire.
                services.AddSingleton<ISingleInstanceGate>(gate);

                services.AddSingleton<TrayIconThemeWatcher>();
                services.AddSingleton<TrayController>();
                services.AddSingleton<SettingsWindowController>();
                services.AddSingleton<WelcomeWindowController>();
                services.AddSingleton<IBubbleController, BubbleController>();
                services.AddSingleton<IClipboardScribe, WindowsClipboardScribe>();
                services.AddSingleton<IPasteKeySender, SendInputPasteKeySender>();
                services.AddSingleton<IPasteTargetReader, UiaPasteTargetReader>();
                services.AddSingleton<ITextInjector, TextInjector>();
                // A fresh capture per dictation, taken from the capture factory.
                services.AddTransient<IAudioCapture, WasapiAudioCapture>();
                services.AddSingleton<IAudioFaultBus, AudioFaultBus>();
                // The low-level keyboard hook is a singleton that outlives every dictation.
                services.AddSingleton<IHotkeyHook>(sp =>
                    new LowLevelKeyboardHook(store.Settings.Hotkey, store.Settings.TranslateHotkey,
                        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LowLevelKeyboardHook>>()));
                // Resolves to the same hook singleton, so capture and hotkey handling share one
                // installed hook.
                services.AddSingleton<IHotkeyCaptureSource>(sp => sp.GetRequiredService<IHotkeyHook>());
                services.AddSingleton<IAudioCaptureFactory, AudioCaptureFactory>();
                services.AddSingleton<IDictationSocketFactory>(_ => new DictationSocketFactory(serilogLogger));
                services.AddSingleton<ITokenStore>(_ => new DpapiTokenStore(AppPaths.EnsureAppDataRoot()));
                services.AddSingleton<ISystemBrowserLauncher, ShellSystemBrowserLauncher>();
                services.AddSingleton<ILoopbackRedirectListenerFactory, LoopbackRedirectListenerFactory>();
                // One shared client with a thirty-second timeout, so a stalled OAuth request fails
                // instead of blocking sign-in indefinitely.
                services.AddSingleton<HttpClient>(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
                services.AddSingleton<IOAuthClient>(sp => new GoogleOAuthClient(
                    sp.GetRequiredService<HttpClient>(),
                    OAuthConfig.Google));
                services.AddSingleton(TimeProvider.System);
                services.AddSingleton<IAccountSession, AccountSession>();
                services.AddSingleton<IIssueReporter, SentryIssueReporter>();
                services.AddSingleton<IRecordingDiagnosticsSink>(_ => new SerilogRecordingDiagnosticsSink(serilogLogger));
                services.AddSingleton<IDictationOrchestrator, DictationOrchestrator>();
                services.AddSingleton<SystemLifecycleResponder>();
                services.AddSingleton<ILaunchOnStartup, WindowsLaunchOnStartup>();
                services.AddSingleton<IUpdateBackend, VelopackUpdateBackend>();
                services.AddSingleton(UpdatePollOptions.Default);
                services.AddSingleton<IUpdateService, UpdateService>();
            })
            .Build();

        host.Start();

        // Resolve the UI controllers once the host is up - they are constructed
        // on the UI thread and must stay there. An unresolvable required service
        // throws here rather than surfacing later on first use.
        bubble = host.Services.GetRequiredService<IBubbleController>();
        settingsWindow = host.Services.GetRequiredService<SettingsWindowController>();
        welcomeWindow = host.Services.GetRequiredService<WelcomeWindowController>();

        // Install the global low-level keyboard hook before the orchestrator subscribes.
        hotkeyHook = host.Services.GetRequiredService<IHotkeyHook>();
        // Started before the orchestrator subscribes, so the orchestrator attaches to a live hook.
        hotkeyHook.Start();

        // Bring the login registration in line with the persisted toggle.
        launchOnStartup = host.Services.GetRequiredService<ILaunchOnStartup>();
        // Reconciles a registration that may have drifted from the saved toggle while the app was
        // not running.
        launchOnStartup.SyncWith(store.Settings.LaunchOnStartup);

        // Keep the hotkey bindings and the launch-on-login registration in step
        // with the persisted settings whenever they change.
        settingsChangedHandler = (_, _) =>
        {
            HotkeyBinding dictateBinding = store.Settings.Hotkey;
            HotkeyBinding translateBinding = store.Settings.TranslateHotkey;
            // Rebinding only when a binding actually differs avoids reinstalling the hotkeys on
            // unrelated settings changes.
            if (!hotkeyHook.DictateBinding.Equals(dictateBinding) ||
                !hotkeyHook.TranslateBinding.Equals(translateBinding))
                hotkeyHook.SetBindings(dictateBinding, translateBinding);
            // Same check for the login entry, so saving an unrelated setting does not rewrite the
            // registration.
            if (launchOnStartup.IsRegistered != store.Settings.LaunchOnStartup)
                launchOnStartup.SyncWith(store.Settings.LaunchOnStartup);
        };
        settingsStore.Changed += settingsChangedHandler;

        // Wire orchestration after the host is up; a sign-in request from the
        // orchestrator brings up the welcome window.
        orchestrator = host.Services.GetRequiredService<IDictationOrchestrator>();
        orchestrator.SignInRequired += OnOrchestratorSignInRequired;
        orchestrator.Start();

        // Suppress the hotkey while the settings window captures a shortcut, so
        // the live hook doesn't start a real recording.
        captureGuard = new HotkeyCaptureGuard(settingsWindow.ViewModel, orchestrator);
        lifecycleWatcher = new SystemLifecycleWatcher(host.Services.GetRequiredService<SystemLifecycleResponder>());
        lifecycleWatcher.Start();

        tray = host.Services.GetRequiredService<TrayController>();
        // Tray events may be raised off the UI thread, so Shutdown and Show are queued on the
        // dispatcher.
        tray.QuitRequested += (_, _) => Dispatcher.BeginInvoke((Action)Shutdown);
        tray.OpenRequested += (_, _) => Dispatcher.BeginInvoke((Action)settingsWindow.Show);
        tray.Show();

        updateService = host.Services.GetRequiredService<IUpdateService>();
        // The restart request is not posted to the dispatcher; it is handed straight to the update
        // service.
        tray.UpdateRestartRequested += (_, _) => updateService.RestartToApplyUpdate();
        // UpdatePending can be raised on a background thread, so the tray change is posted to the
        // dispatcher.
        updateService.UpdatePending += (_, _) => Dispatcher.BeginInvoke((Action)(() => tray.SetUpdateAvailable(true)));
        updateService.Start();

        // Show the welcome window on first run, deferred past this method's frame.
        Dispatcher.BeginInvoke((Action)welcomeWindow.ShowIfFirstRun);

        // Surface a window when a second launch signals.
        activationSignal?.Listen(OnSecondLaunchSignaled);

        // Structured startup record: whether the launch came through the login-startup entry.
        bool fromStartup = Array.Exists(e.Args, arg => string.Equals(arg, "--from-startup", StringComparison.Ordinal));
        Log.Information("Stemtekst started (fromStartup={FromStartup})", fromStartup);
    }

    private void OnSecondLaunchSignaled()
    {
        // The signal listener thread cannot touch WPF state - hop to the UI dispatcher.
        try
        {
            // BeginInvoke can throw when the dispatcher has already shut down; the failure is
            // logged and the signal dropped.
            Dispatcher.BeginInvoke((Action)SurfaceForSecondLaunch);
        }
        catch (Exception surfaceFailure)
        {
            Log.Warning(surfaceFailure, "Could not surface a window for a second launch");
        }
    }

    private void SurfaceForSecondLaunch()
    {
        // Null only when startup did not reach the store; there is then nothing to surface.
        if (settingsStore is null) return;
        // Before the first use is recorded the welcome window comes up; afterwards the settings window.
        if (!settingsStore.Stats.FirstUseAt.HasValue)
        {
            welcomeWindow?.ShowIfFirstRun();
        }
        else
        {
            settingsWindow?.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Record the shutdown reason first and flush the log last, so even a
        // throw mid-teardown leaves the reason in the log.
        Log.Information("Stemtekst exiting with code {ExitCode}", e.ApplicationExitCode);
        try
        {
            // Detach before the host stops so a late notification can't reach
            // disposed services.
            if (settingsStore is not null && settingsChangedHandler is not null)
                settingsStore.Changed -= settingsChangedHandler;
            // Consumers are disposed before their sources: the capture guard and orchestrator go
            // before the hotkey hook they listen to, and the UI controllers go before the host
            // that created them.
            lifecycleWatcher?.Dispose();
            updateService?.Dispose();
            captureGuard?.Dispose();
            orchestrator?.Dispose();
            hotkeyHook?.Dispose();
            welcomeWindow?.Dispose();
            settingsWindow?.Dispose();
            bubble?.Dispose();
            tray?.Dispose();
            // Bounded to two seconds so a hosted service that hangs on stop cannot keep the
            // process alive after the tray has gone.
            host?.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            host?.Dispose();
            // The signal and the gate are released only after the host is disposed, so a new
            // launch cannot acquire the gate while this instance's services are still tearing
            // down.
            activationSignal?.Dispose();
            gate?.Dispose();
        }
        finally
        {
            // Runs even when a dispose throws, so the last events still reach the sinks before the
            // logger closes.
            Log.CloseAndFlush();
        }
        base.OnExit(e);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The process is already dying, so flush synchronously.
        var exception = e.ExceptionObject as Exception;
        Log.Fatal(exception, "Unhandled exception from AppDomain");
        // Nothing runs after this handler returns, so buffered log events would be lost without
        // the flush.
        Log.CloseAndFlush();
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled exception from Dispatcher");
        // Marking the exception handled keeps the dispatcher running, so a fault in one UI handler
        // logs and the tray app stays up instead of terminating.
        e.Handled = true;
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // Observing the exception stops an unobserved task fault from escalating under a runtime
        // configured to throw on unobserved exceptions.
        e.SetObserved();
    }

    // Runs from the Velopack install and uninstall hooks. Resets the onboarding settings,
    // clears the stored credentials and deletes the transcript history. Each step swallows
    // I/O and access failures so one failure doesn't block the others.
    private static void ClearLocalUserData()
    {
        // Reads the path without creating the folder, which install and uninstall hooks should not
        // do.
        string appDataRoot = AppPaths.AppDataRoot;
        try
        {
            // The catch filter lets any other exception type escape.
            new JsonSettingsStore(appDataRoot).ResetOnboarding();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        try
        {
            new DpapiTokenStore(appDataRoot).Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        try
        {
            JsonTranscriptHistoryStore.Delete(appDataRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
    /// <summary>
    /// The sign-in event can arrive off the UI thread; the null check covers a request raised after
    /// teardown.
    /// </summary>
    private void OnOrchestratorSignInRequired(object? sender, EventArgs e) =>
        // The welcome surface mutates UI state, so hop to the dispatcher before showing it.
        Dispatcher.BeginInvoke((Action)(() => welcomeWindow?.ShowForSignIn()));
}
