/*
 * Installs a Windows low-level keyboard hook on a dedicated background thread that runs its own
 * message loop, and turns raw key transitions into Pressed and Released events for the dictate and
 * translate chords through a HotkeyChordMatcher. Start launches that thread and blocks until the
 * hook is installed or has failed. A thread-pool timer then expires idle capture sessions, sweeps
 * stale chord state and probes for a silently lost hook; a reinstall is posted as a thread
 * message, so the hook is replaced on the thread that owns it. While capture is on, keys go to a
 * HotkeyCaptureSession instead of the matcher, and its snapshots are published through
 * CaptureChanged. Bindings and thread identity are guarded by lifecycleGate and capture state by
 * captureGate, while hookHandle and maskArmed are only touched on the hook thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;

namespace Stemtekst.Hotkey;

public sealed class LowLevelKeyboardHook : IHotkeyHook, IDisposable, IHotkeyCaptureSource
{
    /// <summary>
    /// Upper bound, in milliseconds, that both Start and Dispose wait on the installed signal.
    /// </summary>
    private const int InstallTimeoutMs = 2000;
    private const int JoinTimeoutMs = 2000;
    /// <summary>
    /// Used as both the first delay and the period of the sweep timer, so a timed-out capture or a
    /// lost hook is noticed within about 5000 ms of crossing its threshold.
    /// </summary>
    private const int StaleSweepIntervalMs = 5000;
    // Threshold for "hook may have been silently unhooked" — longer than any plausible release-to-callback gap.
    private const long HookCallbackStaleMs = 300000L;
    // Input-fresh window: only suspect unhook if the user actively used keyboard within the last N ms.
    private const long InputFreshMs = 5000L;
    /// <summary>
    /// The high bit of a GetAsyncKeyState result, which is set while the key is down.
    /// </summary>
    private const int KeyDownMask = 0x8000;
    /// <summary>
    /// Measured from the last key seen during capture, because HandleCaptureCallback restamps
    /// captureStartedTickMs on each event, so this is an idle limit rather than a total limit.
    /// </summary>
    private const long CaptureTimeoutMs = 15000L;
    private const int VkEscape = 27;
    /// <summary>
    /// A private thread message just above WM_APP (0x8000), recognised only by PumpMessages.
    /// </summary>
    private const uint WmAppReinstall = 0x8001;

    private readonly ILogger<LowLevelKeyboardHook> logger;
    private readonly HotkeyChordMatcher matcher;
    /// <summary>
    /// Holds the one delegate instance handed to SetWindowsHookExW, so the garbage collector cannot
    /// reclaim it while native code still calls through it; both install paths pass this same
    /// field.
    /// </summary>
    private readonly HotkeyNativeMethods.LowLevelKeyboardProc hookProcKeepAlive;
    private readonly HotkeyCaptureSession captureSession = new();
    private readonly ManualResetEventSlim installed = new(initialState: false);
    private readonly Lock lifecycleGate = new();
    private readonly Lock captureGate = new();

    // dictateBinding/translateBinding guarded by lifecycleGate; lifecycle guarded by lifecycleGate.
    private HotkeyBinding dictateBinding;
    private HotkeyBinding translateBinding;
    /// <summary>
    /// Volatile because HookCallback and ExpireStaleCapture read it without the lock as a fast
    /// check, then recheck it under captureGate before acting.
    /// </summary>
    private volatile bool capturing;
    private long captureStartedTickMs;
    private bool maskArmed; // hook-thread only: arm when a Win/Alt chord is pressed, clear on Win/Alt release
    private Thread? hookThread;
    /// <summary>
    /// Stays 0 until RunHookThread records its id; PostReinstall and Dispose treat 0 as "no thread
    /// to post to".
    /// </summary>
    private uint hookThreadId;
    private nint hookHandle;
    private Timer? staleSweepTimer;
    /// <summary>
    /// Written by the hook thread before installed.Set and read by Start only after Wait succeeds.
    /// </summary>
    private Exception? installError;
    /// <summary>
    /// 0/1 compare-and-swap gate so that only one Start runs at a time; failure paths put it back
    /// to 0 so Start can be retried.
    /// </summary>
    private int startedFlag;
    private int disposedFlag;
    /// <summary>
    /// Stamped on every hook callback; the silent-unhook probe compares its age against
    /// HookCallbackStaleMs.
    /// </summary>
    private long lastHookCallbackTickMs;
    /// <summary>
    /// Set to 1 once a suspected unhook has posted a reinstall, so later sweeps stay quiet until a
    /// callback or ResetSuspicionBaseline clears it.
    /// </summary>
    private int silentUnhookLatched;

    public LowLevelKeyboardHook(HotkeyBinding dictate, HotkeyBinding translate, ILogger<LowLevelKeyboardHook> logger)
    {
        ArgumentNullException.ThrowIfNull(dictate);
        ArgumentNullException.ThrowIfNull(translate);
        ArgumentNullException.ThrowIfNull(logger);
        this.logger = logger;
        dictateBinding = dictate;
        translateBinding = translate;
        // The matcher is given both chords, a 64-bit tick clock and IsKeyPhysicallyDown, so it can
        // check real key state against what it has observed.
        matcher = new HotkeyChordMatcher(
            BuildChords(dictate, translate),
            () => Environment.TickCount64,
            logger,
            10000L,
            IsKeyPhysicallyDown);
        // Converting the method group here creates the single delegate that hookProcKeepAlive
        // keeps alive for the lifetime of the object.
        hookProcKeepAlive = HookCallback;
    }

    public HotkeyBinding DictateBinding
    {
        // Read under lifecycleGate so a caller never sees a binding halfway through a SetBindings
        // swap.
        get { using (lifecycleGate.EnterScope()) { return dictateBinding; } }
    }

    public HotkeyBinding TranslateBinding
    {
        get { using (lifecycleGate.EnterScope()) { return translateBinding; } }
    }

    public event EventHandler<HotkeyEventArgs>? Pressed;
    public event EventHandler<HotkeyEventArgs>? Released;
    public event EventHandler<HotkeyCaptureEventArgs>? CaptureChanged;

    /// <summary>
    /// Ignored after Dispose. The session reset, the timeout stamp and the capturing flag are set
    /// together under captureGate, so the hook thread never sees capturing true with a stale
    /// session.
    /// </summary>
    public void BeginCapture()
    {
        if (Volatile.Read(ref disposedFlag) != 0) return;
        using (captureGate.EnterScope())
        {
            captureSession.Reset();
            captureStartedTickMs = Environment.TickCount64;
            capturing = true;
        }
        // Drop any half-formed chord state for global hotkeys.
        matcher.Reset();
        logger.LogInformation("hotkey.capture_begin");
    }

    /// <summary>
    /// Returns early when no capture is running, and publishes no snapshot on this path.
    /// </summary>
    public void EndCapture()
    {
        using (captureGate.EnterScope())
        {
            if (!capturing) return;
            capturing = false;
            captureSession.Reset();
        }
        matcher.Reset();
        logger.LogInformation("hotkey.capture_end");
    }

    public void Start()
    {
        // A second Start while the first is running or has succeeded returns at once without
        // waiting.
        if (Interlocked.CompareExchange(ref startedFlag, 1, 0) != 0) return;
        // A retry waits on its own install, not on the signal or error an earlier attempt left.
        installed.Reset();
        installError = null;
        // A background thread, so it does not keep the process alive if Dispose is never called.
        var thread = new Thread(RunHookThread) { IsBackground = true, Name = "Stemtekst.HotkeyHook" };
        thread.SetApartmentState(ApartmentState.MTA);
        // The thread is recorded before it starts, so the ownership check in RunHookThread can
        // compare against it.
        using (lifecycleGate.EnterScope()) { hookThread = thread; }
        thread.Start();

        // Blocks for up to 2000 ms until the hook thread has set either hookHandle or
        // installError; installed is set on every exit path of an install still owned here.
        if (!installed.Wait(InstallTimeoutMs))
        {
            // The thread is disowned, so an install that finishes late is undone rather than kept.
            using (lifecycleGate.EnterScope()) { hookThread = null; }
            Volatile.Write(ref startedFlag, 0);
            throw new InvalidOperationException("Tidsavbrudd ved installasjon av tastaturkrok.");
        }
        // Safe to read without a lock because the hook thread writes installError before calling
        // installed.Set.
        if (installError is not null)
        {
            Volatile.Write(ref startedFlag, 0);
            throw new InvalidOperationException("Klarte ikke installere tastaturkrok.", installError);
        }

        // The timer is created only after a successful install, so a failed Start leaves no sweep
        // running.
        staleSweepTimer = new Timer(OnStaleSweepTick, state: null,
            dueTime: StaleSweepIntervalMs, period: StaleSweepIntervalMs);

        logger.LogInformation("hotkey.installed dictate={Dictate} translate={Translate}",
            dictateBinding, translateBinding);
    }

    /// <summary>
    /// Runs on the thread pool. Each exception is logged instead of escaping, because an unhandled
    /// exception on a pool thread ends the process. Released can therefore also be raised from this
    /// thread, not just from the hook thread.
    /// </summary>
    private void OnStaleSweepTick(object? state)
    {
        if (Volatile.Read(ref disposedFlag) != 0) return;
        try
        {
            ExpireStaleCapture();
            // A chord the matcher now considers stale comes back as Released, so subscribers
            // receive an end for a press whose key-up was never seen.
            var update = matcher.SweepStaleAndEvaluate();
            if (update.Released is { } action)
            {
                logger.LogWarning("hotkey.stale_sweep_released_chord action={Action}", action);
                RaiseReleased(new HotkeyEventArgs(action, Environment.TickCount64, Stopwatch.GetTimestamp()));
            }
            ProbeForSilentUnhook();
        }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            logger.LogError(ex, "hotkey.stale_sweep_threw");
        }
    }

    // Detect "hook silently unhooked": hook callback hasn't fired in a long time while user is actively using the keyboard.
    private void ProbeForSilentUnhook()
    {
        var info = new HotkeyNativeMethods.LastInputInfo();
        // GetLastInputInfo requires the structure size to be filled in before the call.
        info.CbSize = (uint)Marshal.SizeOf<HotkeyNativeMethods.LastInputInfo>();
        if (!HotkeyNativeMethods.GetLastInputInfo(ref info))
        {
            int code = Marshal.GetLastWin32Error();
            logger.LogWarning("hotkey.silent_unhook_probe_failed code={Code}", code);
            return;
        }
        long now = Environment.TickCount64;
        // The truncated 32-bit tick matches the 32-bit clock in which DwTime is reported, so the
        // heuristic can compare the two across wrap-around.
        uint nowTick = (uint)Environment.TickCount;
        long lastCb = Volatile.Read(ref lastHookCallbackTickMs);
        if (!SilentUnhookHeuristic.ShouldSuspect(lastCb, now, info.DwTime, nowTick, HookCallbackStaleMs, InputFreshMs))
        {
            return;
        }
        // Only the first detection in an episode logs and posts; later ticks return here until the
        // latch is cleared.
        if (Interlocked.CompareExchange(ref silentUnhookLatched, 1, 0) != 0) return;
        long hookAge = now - lastCb;
        uint inputAge = SilentUnhookHeuristic.InputAgeMs(info.DwTime, nowTick);
        logger.LogWarning("hotkey.silent_unhook_suspected last_hook_age_ms={HookAge} last_input_age_ms={InputAge}",
            hookAge, inputAge);
        PostReinstall();
    }

    /// <summary>
    /// Posting the request means the reinstall runs on the hook thread, whose message loop delivers
    /// the callbacks and which owns hookHandle.
    /// </summary>
    public void RequestReinstall()
    {
        if (Volatile.Read(ref disposedFlag) != 0) return;
        PostReinstall();
    }

    private void PostReinstall()
    {
        uint tid;
        using (lifecycleGate.EnterScope()) { tid = hookThreadId; }
        // Before RunHookThread has recorded its id there is no queue to post to, so the request is
        // dropped.
        if (tid == 0) return;
        if (!HotkeyNativeMethods.PostThreadMessage(tid, WmAppReinstall, nint.Zero, nint.Zero))
        {
            int err = Marshal.GetLastWin32Error();
            logger.LogWarning("hotkey.post_reinstall_failed code={Code}", err);
        }
    }

    /// <summary>
    /// Runs only on the hook thread, from PumpMessages. The old handle is cleared even when
    /// unhooking fails, so a failed unhook does not block the new install.
    /// </summary>
    private void ReinstallHook()
    {
        if (Volatile.Read(ref disposedFlag) != 0) return;
        if (hookHandle != nint.Zero)
        {
            if (!HotkeyNativeMethods.UnhookWindowsHookEx(hookHandle))
            {
                int err = Marshal.GetLastWin32Error();
                logger.LogWarning("hotkey.reinstall_unhook_failed code={Code}", err);
            }
            hookHandle = nint.Zero;
        }
        nint module;
        try
        {
            module = HotkeyNativeMethods.GetModuleHandle(null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            logger.LogError(ex, "hotkey.reinstall_module_handle_failed");
            return;
        }
        nint next = HotkeyNativeMethods.SetWindowsHookExW(
            HotkeyNativeMethods.WH_KEYBOARD_LL,
            hookProcKeepAlive,
            module,
            dwThreadId: 0u);
        // On failure hookHandle stays zero, and the baseline is reset. Another attempt therefore
        // needs a fresh 300000 ms stale window with recent input, which gives at most one retry
        // per window.
        if (next == nint.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            logger.LogError("hotkey.reinstall_failed code={Code}", err);
            // Reset suspicion baseline so we don't immediately retrigger.
            ResetSuspicionBaseline();
            return;
        }
        hookHandle = next;
        ResetSuspicionBaseline();

        // Reset matcher & capture session: lost unhook leaves both polluted.
        var releasedAction = matcher.MatchedAction;
        maskArmed = false;
        matcher.Reset();
        using (captureGate.EnterScope())
        {
            // A capture in progress is restarted with an empty session and a fresh timeout, not
            // cancelled, so no CaptureChanged is raised here.
            if (capturing)
            {
                captureSession.Reset();
                captureStartedTickMs = Environment.TickCount64;
            }
        }
        if (releasedAction is { } a)
        {
            RaiseReleased(new HotkeyEventArgs(a, Environment.TickCount64, Stopwatch.GetTimestamp()));
        }
        logger.LogInformation("hotkey.reinstalled");
    }

    private void ResetSuspicionBaseline()
    {
        Volatile.Write(ref lastHookCallbackTickMs, Environment.TickCount64);
        Volatile.Write(ref silentUnhookLatched, 0);
    }

    /// <summary>
    /// Bindings are compared and swapped under lifecycleGate. The matcher is updated outside it,
    /// and any resulting events are raised on the caller's thread.
    /// </summary>
    public void SetBindings(HotkeyBinding dictate, HotkeyBinding translate)
    {
        ArgumentNullException.ThrowIfNull(dictate);
        ArgumentNullException.ThrowIfNull(translate);
        using (lifecycleGate.EnterScope())
        {
            if (dictateBinding.Equals(dictate) && translateBinding.Equals(translate))
            {
                return; // idempotent
            }
            dictateBinding = dictate;
            translateBinding = translate;
        }
        var update = matcher.SetChords(BuildChords(dictate, translate));
        logger.LogInformation("hotkey.binding_swap dictate={Dictate} translate={Translate}", dictate, translate);
        // Released is raised before Pressed, so a chord that stops matching and a new one that
        // starts matching arrive in end-then-start order.
        if (update.Released is { } r)
        {
            RaiseReleased(new HotkeyEventArgs(r, Environment.TickCount64, Stopwatch.GetTimestamp()));
        }
        if (update.Pressed is { } p)
        {
            RaisePressed(new HotkeyEventArgs(p, Environment.TickCount64, Stopwatch.GetTimestamp()));
        }
    }

    /// <summary>
    /// The order matters: stop the timer, wait for the install to settle, post WM_QUIT to end the
    /// message loop, then join. Join and install timeouts are only logged.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref disposedFlag, 1, 0) != 0) return;

        staleSweepTimer?.Dispose();
        staleSweepTimer = null;

        Thread? thread;
        uint tid;
        using (lifecycleGate.EnterScope())
        {
            thread = hookThread;
        }

        // Start was never called, or it timed out and disowned its thread, so there is no loop to
        // stop.
        if (thread is null)
        {
            installed.Dispose();
            return;
        }

        if (!installed.Wait(InstallTimeoutMs))
        {
            logger.LogWarning("hotkey.dispose_install_wait_timeout");
        }
        using (lifecycleGate.EnterScope()) { tid = hookThreadId; }

        if (tid != 0)
        {
            // WM_QUIT makes GetMessage return 0, which ends PumpMessages; the finally in
            // RunHookThread then removes whichever hook is current.
            if (!HotkeyNativeMethods.PostThreadMessage(tid, HotkeyNativeMethods.WM_QUIT, nint.Zero, nint.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                logger.LogWarning("hotkey.post_quit_failed code={Code}", err);
            }
        }

        if (!thread.Join(JoinTimeoutMs))
        {
            logger.LogWarning("hotkey.thread_join_timeout");
        }
        installed.Dispose();
    }

    private void RunHookThread()
    {
        // The id is recorded before anything else so that PostReinstall and Dispose can address
        // this thread even if the install fails.
        uint tid = HotkeyNativeMethods.GetCurrentThreadId();
        using (lifecycleGate.EnterScope())
        {
            hookThreadId = tid;
        }

        nint module;
        try
        {
            module = HotkeyNativeMethods.GetModuleHandle(null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            installError = ex;
            installed.Set();
            return;
        }

        nint handle = HotkeyNativeMethods.SetWindowsHookExW(
            HotkeyNativeMethods.WH_KEYBOARD_LL,
            hookProcKeepAlive,
            module,
            dwThreadId: 0u);
        if (handle == nint.Zero)
        {
            // The Win32 error is captured immediately after the failing call, before any other
            // call can overwrite it.
            installError = new Win32Exception(Marshal.GetLastWin32Error());
            installed.Set();
            return;
        }

        using (lifecycleGate.EnterScope())
        {
            // If Start timed out and cleared hookThread, this late hook is removed and the thread
            // exits without signalling installed.
            if (hookThread != Thread.CurrentThread)
            {
                HotkeyNativeMethods.UnhookWindowsHookEx(handle);
                return;
            }
        }

        hookHandle = handle;
        installed.Set();

        try
        {
            // The finally block runs on this thread and unhooks the handle current at exit,
            // including one installed later by ReinstallHook.
            PumpMessages();
        }
        finally
        {
            if (hookHandle != nint.Zero)
            {
                if (!HotkeyNativeMethods.UnhookWindowsHookEx(hookHandle))
                {
                    int err = Marshal.GetLastWin32Error();
                    logger.LogWarning("hotkey.unhook_failed code={Code}", err);
                }
                hookHandle = nint.Zero;
            }
        }
    }

    private void PumpMessages()
    {
        HotkeyNativeMethods.Msg msg = default;
        while (true)
        {
            // GetMessage returns 0 for WM_QUIT and -1 on error; either one ends the loop.
            // Low-level hook callbacks run on this thread from inside this call.
            int got = HotkeyNativeMethods.GetMessage(ref msg, nint.Zero, 0, 0);
            if (got <= 0)
            {
                return;
            }
            // Thread messages carry no window handle. The reinstall request is handled here and is
            // never dispatched.
            if (msg.Hwnd == nint.Zero && msg.Message == WmAppReinstall)
            {
                ReinstallHook();
                continue;
            }
            HotkeyNativeMethods.TranslateMessage(ref msg);
            HotkeyNativeMethods.DispatchMessage(ref msg);
        }
    }

    /// <summary>
    /// Runs on the hook thread. Liveness is stamped for every callback, including non-action codes,
    /// so any activity clears the suspicion latch.
    /// </summary>
    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        Volatile.Write(ref lastHookCallbackTickMs, Environment.TickCount64);
        Volatile.Write(ref silentUnhookLatched, 0);
        if (nCode != HotkeyNativeMethods.HC_ACTION)
        {
            // The first argument of CallNextHookEx is ignored, so zero is passed throughout.
            return HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
        }

        int msgKind = (int)wParam;
        bool isDown = msgKind is HotkeyNativeMethods.WM_KEYDOWN or HotkeyNativeMethods.WM_SYSKEYDOWN;
        bool isUp = msgKind is HotkeyNativeMethods.WM_KEYUP or HotkeyNativeMethods.WM_SYSKEYUP;
        if (!isDown && !isUp)
        {
            return HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
        }

        var data = Marshal.PtrToStructure<HotkeyNativeMethods.KbdLlHookStruct>(lParam);

        // Skip our own SendInput masks.
        if (data.DwExtraInfo == HotkeyNativeMethods.InjectedTag)
        {
            return HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
        }

        // When capture ends on this very key (Ended), control falls through and the key is matched
        // as a normal hotkey.
        if (capturing)
        {
            switch (HandleCaptureCallback((int)data.VkCode, isDown))
            {
                case CaptureHandling.Suppress:
                    // Returning a nonzero value from a low-level hook keeps the key from reaching
                    // other applications.
                    return 1;
                case CaptureHandling.PassThrough:
                    return HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
                case CaptureHandling.Ended:
                    break;
            }
        }

        // Keys with no token are never tracked and are always passed on.
        if (!HotkeyKeyToken.TryFromVirtualKey((int)data.VkCode, out var token))
        {
            return HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
        }

        var update = matcher.Observe(token, isDown);
        // The event's own 32-bit input time wraps, so its age is taken from TickCount64, the clock
        // the sweep and reinstall paths stamp with; subscribers still see when the key moved.
        long nowMs = Environment.TickCount64;
        // Example: with nowMs = 4294968296 (2^32 + 1000), (uint)nowMs is 1000. If data.Time is
        // 990, the age is 10 ms. If data.Time is 4294967290, the unchecked subtraction wraps to
        // 1006, giving eventMs = nowMs - 1006.
        long eventMs = nowMs - unchecked((uint)nowMs - data.Time);
        if (update.Released is { } releasedAction)
        {
            logger.LogInformation("hotkey.chord_released action={Action}", releasedAction);
            RaiseReleased(new HotkeyEventArgs(releasedAction, eventMs, Stopwatch.GetTimestamp()));
        }
        if (update.Pressed is { } pressedAction)
        {
            logger.LogInformation("hotkey.chord_pressed action={Action}", pressedAction);
            // Arms only for chords whose binding includes Win or Alt; the flag is cleared on the
            // later key-up.
            if (ContainsStartMenuModifier(BindingFor(pressedAction)))
            {
                maskArmed = true;
            }
            RaisePressed(new HotkeyEventArgs(pressedAction, eventMs, Stopwatch.GetTimestamp()));
        }

        // Disarm only on the chord-defining terminator (Win/Alt release) so partial Win/Alt released elsewhere doesn't strand state.
        if (maskArmed && isUp)
        {
            if (token is "Win" or "Alt")
            {
                maskArmed = false;
                // The mask is sent while still inside this key-up callback, so it goes out before
                // this release is passed on or suppressed. Its injected events carry InjectedTag
                // and are skipped when they come back into this hook.
                HotkeyNativeMethods.SendStartMenuMask();
            }
        }

        // The matcher alone decides whether the key is swallowed.
        return update.Suppress ? 1 : HotkeyNativeMethods.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
    }

    /// <summary>
    /// The decision is made under captureGate and the snapshot is published after the lock is
    /// released, so CaptureChanged subscribers never run while holding captureGate.
    /// </summary>
    private CaptureHandling HandleCaptureCallback(int vkCode, bool isDown)
    {
        HotkeyCaptureSnapshot snapshot = default;
        bool publishSnapshot = false;
        CaptureHandling handling;
        using (captureGate.EnterScope())
        {
            // EndCapture or the sweep may have cleared capturing between the unlocked read in
            // HookCallback and this lock.
            if (!capturing)
            {
                return CaptureHandling.Ended;
            }

            // Example: a capture last touched at tick 100000 with the next key at 115001 gives a
            // gap of 15001, which is over 15000, so the session is cancelled and the key goes on
            // to chord matching.
            if (Environment.TickCount64 - captureStartedTickMs > CaptureTimeoutMs)
            {
                capturing = false;
                snapshot = captureSession.Cancel();
                publishSnapshot = true;
                handling = CaptureHandling.Ended;
                logger.LogWarning("hotkey.capture_timeout");
            }
            else
            {
                captureStartedTickMs = Environment.TickCount64;
                // Escape ends recording and is swallowed; it never reaches the session as a
                // possible binding key.
                if (vkCode == VkEscape)
                {
                    capturing = false;
                    snapshot = captureSession.Cancel();
                    publishSnapshot = true;
                    handling = CaptureHandling.Suppress;
                }
                else if (HotkeyKeyToken.TryFromVirtualKey(vkCode, out var token))
                {
                    // Observe reports whether the snapshot changed. Key-downs and key-ups of every
                    // recognised key are swallowed while recording.
                    publishSnapshot = captureSession.Observe(token, isDown, out snapshot);
                    handling = CaptureHandling.Suppress;
                }
                else
                {
                    // Keys with no token reach applications even during capture.
                    handling = CaptureHandling.PassThrough;
                }
            }
        }

        if (publishSnapshot)
        {
            RaiseCaptureChanged(snapshot);
        }
        return handling;
    }

    /// <summary>
    /// The timer-side counterpart of the timeout in HandleCaptureCallback; it ends a capture even
    /// when no further key arrives. The unlocked read is only a fast exit and is rechecked under
    /// the lock.
    /// </summary>
    private void ExpireStaleCapture()
    {
        if (!capturing)
        {
            return;
        }

        HotkeyCaptureSnapshot snapshot = default;
        bool publishSnapshot = false;
        using (captureGate.EnterScope())
        {
            if (capturing && Environment.TickCount64 - captureStartedTickMs > CaptureTimeoutMs)
            {
                capturing = false;
                snapshot = captureSession.Cancel();
                publishSnapshot = true;
                logger.LogWarning("hotkey.capture_timeout_idle");
            }
        }

        if (publishSnapshot)
        {
            RaiseCaptureChanged(snapshot);
        }
    }

    /// <summary>
    /// Like RaisePressed and RaiseReleased, it logs subscriber exceptions so they never propagate
    /// into the hook callback or the timer.
    /// </summary>
    private void RaiseCaptureChanged(HotkeyCaptureSnapshot snapshot)
    {
        try
        {
            CaptureChanged?.Invoke(this, new HotkeyCaptureEventArgs(snapshot));
        }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            logger.LogError(ex, "hotkey.capture_subscriber_threw");
        }
    }

    /// <summary>
    /// Locked because SetBindings may swap bindings from another thread; any action other than
    /// Translate maps to the dictate binding.
    /// </summary>
    private HotkeyBinding BindingFor(HotkeyAction action)
    {
        using (lifecycleGate.EnterScope())
        {
            return action == HotkeyAction.Translate ? translateBinding : dictateBinding;
        }
    }

    /// <summary>
    /// Matches the exact tokens "Win" and "Alt", the same strings HookCallback checks on key-up.
    /// </summary>
    private static bool ContainsStartMenuModifier(HotkeyBinding binding)
    {
        foreach (var key in binding.Keys)
        {
            if (key == "Win" || key == "Alt")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds one chord per action from the given bindings; used both at construction and by
    /// SetBindings.
    /// </summary>
    private static IReadOnlyList<HotkeyChord> BuildChords(HotkeyBinding dictate, HotkeyBinding translate)
    {
        return
        [
            new HotkeyChord(HotkeyAction.Dictate, dictate),
            new HotkeyChord(HotkeyAction.Translate, translate),
        ];
    }

    private void RaisePressed(HotkeyEventArgs args)
    {
        try { Pressed?.Invoke(this, args); }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            logger.LogError(ex, "hotkey.subscriber_threw transition=pressed action={Action}", args.Action);
        }
    }

    private void RaiseReleased(HotkeyEventArgs args)
    {
        try { Released?.Invoke(this, args); }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            logger.LogError(ex, "hotkey.subscriber_threw transition=released action={Action}", args.Action);
        }
    }

    /// <summary>
    /// Returns true if any virtual key mapped to the token reports its down bit, and false for a
    /// token with no keys.
    /// </summary>
    private static bool IsKeyPhysicallyDown(string token)
    {
        foreach (int vk in HotkeyKeyToken.VirtualKeysFor(token))
        {
            if ((HotkeyNativeMethods.GetAsyncKeyState(vk) & KeyDownMask) != 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Suppress swallows the key, PassThrough hands it to the next hook, and Ended means capture is
    /// over, so the key continues to chord matching.
    /// </summary>
    private enum CaptureHandling
    {
        Suppress,
        PassThrough,
        Ended,
    }
}
