/*
 * The test class is every collaborator of DictationOrchestrator, including the dictation socket.
 * Each call it receives is written to a shared log. Record writes a session's outcome to the ended
 * channel, so EndedAsync marks a finished session. Tests hold the session at certain steps by
 * leaving token unfinished or resetting primed, press and release through the hook events, then
 * compare the log. The constructor starts the orchestrator, and Dispose disposes it.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using Stemtekst.Core.Account;
using Stemtekst.Core.Audio;
using Stemtekst.Core.Bubble;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Recording;
using Stemtekst.Core.TextInjection;
using Stemtekst.Core.Transcribe;

namespace Stemtekst.Core.Tests.Recording;

// The test is every collaborator, and logs each call.
public sealed class DictationOrchestratorTests : IHotkeyHook, IAudioCaptureFactory, IAudioFaultBus, IDictationSocketFactory,
    IAccountSession, ITextInjector, IBubbleController, ITranscriptHistoryStore, IRecordingDiagnosticsSink, IDictationSocket
{
    private readonly DictationOrchestrator orchestrator;
    /// <summary>
    /// A concurrent queue, because the orchestrator calls in from other threads while the test
    /// reads.
    /// </summary>
    private readonly ConcurrentQueue<string> log = new();
    /// <summary>
    /// Unbounded, so Record's TryWrite always succeeds and never blocks the orchestrator.
    /// </summary>
    private readonly Channel<string> ended = Channel.CreateUnbounded<string>();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's continuation from running inline on the
    /// thread that asks for the token.
    /// </summary>
    private readonly TaskCompletionSource askedForToken = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts set, so Prime returns at once unless a test resets it.
    /// </summary>
    private readonly ManualResetEventSlim primed = new(true);
    /// <summary>
    /// Tests swap in an unfinished source to hold the session at the token step.
    /// </summary>
    private TaskCompletionSource<string?> token = new();
    private FakeCapture? capture;
    private bool refuseToken;

    public DictationOrchestratorTests()
    {
        // Starts already resolved to "tok", so tests that never touch the token run straight
        // through.
        this.token.SetResult("tok");
        // The same object fills all nine collaborator parameters; real time from
        // TimeProvider.System.
        this.orchestrator = new(this, this, this, this, this, this, this, this, this, TimeProvider.System,
            NullLogger<DictationOrchestrator>.Instance);
        this.orchestrator.Start();
    }

    public event EventHandler<HotkeyEventArgs>? Pressed, Released;

    public event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

    [Fact]
    public async Task Press_and_release_pastes_the_transcript_and_keeps_it_in_history()
    {
        this.token = new();
        this.Press(HotkeyAction.Dictate);
        // The test reads capture right after this, so it relies on the capture being created
        // before the token is requested.
        await this.askedForToken.Task.WaitAsync(TimeSpan.FromSeconds(5));
        this.capture!.Level(0.5f);
        this.capture.Channel.Writer.TryWrite(new AudioChunk([1, 2], 7, 0));
        // The chunk was written before the token resolved, so it must be held and sent after
        // connect, which is why "send 7" follows "connect".
        this.token.SetResult("tok");
        this.Release(HotkeyAction.Dictate);

        Assert.Equal("Pasted", await this.EndedAsync());
        // Audio goes out only after connect. Capture stops before transcribing, and the bubble
        // hides before the text is injected. History is written after injection, and the socket
        // closes before the capture.
        Assert.Equal(
            ["translating False", "state Recording", "level 0.5", "connect tok False", "send 7", "stop", "state Transcribing",
             "finish", "state Hidden", "inject Hei", "history Dictate Hei", "socket closed", "capture closed"],
            this.log);
    }

    [Fact]
    public async Task A_press_returns_while_the_microphone_opens_and_the_dictation_completes_after()
    {
        this.primed.Reset();
        // Reset makes Prime block like a slow microphone. Running Press on the thread pool with a
        // 2-second wait shows the hotkey event returns anyway.
        Assert.True(Task.Run(() => this.Press(HotkeyAction.Dictate)).Wait(TimeSpan.FromSeconds(2)));
        this.Release(HotkeyAction.Dictate);
        // Release came before the microphone was ready, and setting primed lets the session
        // finish.
        this.primed.Set();

        Assert.Equal("Pasted", await this.EndedAsync());
    }

    [Fact]
    public async Task A_translation_released_before_the_connection_is_up_still_completes()
    {
        this.token = new();
        this.Press(HotkeyAction.Translate);
        // Released before the token resolves, so the connection is not yet up at release.
        this.Release(HotkeyAction.Translate);
        this.token.SetResult("tok");

        Assert.Equal("Pasted", await this.EndedAsync());
        Assert.Contains("translating True", this.log);
        Assert.Contains("connect tok True", this.log);
    }

    [Fact]
    public async Task No_account_or_a_refused_token_asks_for_sign_in_and_pastes_nothing()
    {
        this.orchestrator.SignInRequired += (_, _) => this.log.Enqueue("sign in");
        this.token = new();
        // A null token means no account is available.
        this.token.SetResult(null);
        this.Press(HotkeyAction.Dictate);
        Assert.Equal("SignInRequired", await this.EndedAsync());

        this.token = new();
        this.token.SetResult("old");
        // With refuseToken set, ConnectAsync throws DictationUnauthorizedException from the call
        // itself.
        this.refuseToken = true;
        this.Press(HotkeyAction.Dictate);
        Assert.Equal("SignInRequired", await this.EndedAsync());

        Assert.Equal(2, this.log.Count(l => l == "sign in"));
        // Each of the two failed sessions shows the same persistent notice once.
        Assert.Equal(2, this.log.Count(l => l == "persistent Logg inn for å diktere."));
        Assert.DoesNotContain(this.log, l => l.StartsWith("inject"));
    }

    [Fact]
    public async Task A_capture_fault_ends_the_session_with_a_notice()
    {
        this.Press(HotkeyAction.Dictate);
        // Raises the event the test exposes as the IAudioFaultBus.
        this.Faulted?.Invoke(this, new(AudioCaptureError.DeviceInvalidated, "gone", null));

        Assert.Equal("CaptureFault", await this.EndedAsync());
        Assert.Contains("notice Mikrofonen kunne ikke brukes.", this.log);
    }

    [Fact]
    public void Suppressed_hotkeys_start_nothing()
    {
        // With HotkeysSuppressed set, a press must leave no trace at all, not even a bubble state.
        this.orchestrator.HotkeysSuppressed = true;
        this.Press(HotkeyAction.Dictate);

        Assert.Empty(this.log);
    }

    [Fact]
    public async Task Cancel_ends_the_session_without_pasting()
    {
        this.token = new();
        this.Press(HotkeyAction.Dictate);
        // Cancels while the session waits on the token; the token then resolves, but nothing may
        // be pasted.
        this.orchestrator.Cancel();
        this.token.SetResult("tok");

        Assert.Equal("Cancelled", await this.EndedAsync());
        Assert.DoesNotContain(this.log, l => l.StartsWith("inject"));
    }

    private void Press(HotkeyAction action) => this.Pressed?.Invoke(this, new(action, 0, 0));

    private void Release(HotkeyAction action) => this.Released?.Invoke(this, new(action, 0, 0));

    /// <summary>
    /// The five-second limit turns a hung orchestrator into a failed test instead of a stuck one.
    /// </summary>
    private async Task<string> EndedAsync() => await this.ended.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

    private Task<T> Logged<T>(string entry, T result)
    {
        this.log.Enqueue(entry);
        return Task.FromResult(result);
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // TrySetResult because the token may be asked for many times.
        this.askedForToken.TrySetResult();
        return this.token.Task;
    }

    public Task<IDictationSocket> ConnectAsync(string accessToken, bool translate, CancellationToken ct) =>
        this.refuseToken ? throw new DictationUnauthorizedException("401") : this.Logged<IDictationSocket>($"connect {accessToken} {translate}", this);
    public Task SendAsync(AudioChunk chunk, CancellationToken ct) => this.Logged($"send {chunk.SequenceIndex}", 0);
    public Task<string> FinishAsync(CancellationToken ct) => this.Logged("finish", "Hei");
    public ValueTask DisposeAsync() => new(this.Logged("socket closed", 0));
    /// <summary>
    /// The capture is kept so tests can feed it levels and chunks.
    /// </summary>
    public IAudioCapture Create() => this.capture = new FakeCapture(this.log, this.primed);
    public Task<TextInjectionOutcome> InjectAsync(string text, CancellationToken ct) => this.Logged("inject " + text, TextInjectionOutcome.Pasted);
    public void Append(TranscriptEntry entry) => this.log.Enqueue($"history {entry.Action} {entry.Text}");
    /// <summary>
    /// The outcome recorded here is the signal EndedAsync waits for.
    /// </summary>
    public void Record(RecordingDiagnostics diagnostics) => this.ended.Writer.TryWrite(diagnostics.Outcome);
    public void SetState(BubbleState state) => this.log.Enqueue($"state {state}");
    public void ShowNotice(BubbleNotice notice) => this.log.Enqueue("notice " + notice.Text);
    public void ShowPersistentNotice(BubbleNotice notice) => this.log.Enqueue("persistent " + notice.Text);
    public void SetTranslating(bool active) => this.log.Enqueue($"translating {active}");
    public void SetAudioLevel(float level) => this.log.Enqueue($"level {level}");
    public void Dispose() => this.orchestrator.Dispose();

    // Unused members of the faked interfaces.
    public bool IsSignedIn => true;
    public event EventHandler? Changed { add { } remove { } }
    public event EventHandler<HotkeyCaptureEventArgs>? CaptureChanged { add { } remove { } }
    public HotkeyBinding DictateBinding => null!;
    public HotkeyBinding TranslateBinding => null!;
    public Task<bool> SignInAsync(CancellationToken ct = default) => Task.FromResult(true);
    public Task SignOutAsync() => Task.CompletedTask;
    public void Publish(AudioCaptureFaultEventArgs fault) { }
    public void BeginCapture() { }
    public void EndCapture() { }
    void IHotkeyHook.Start() { }
    public void SetBindings(HotkeyBinding dictate, HotkeyBinding translate) { }
    public void RequestReinstall() { }

    private sealed class FakeCapture(ConcurrentQueue<string> log, ManualResetEventSlim primed) : IAudioCapture
    {
        /// <summary>
        /// Unbounded, so the test can write chunks without any reader running.
        /// </summary>
        public Channel<AudioChunk> Channel { get; } = System.Threading.Channels.Channel.CreateUnbounded<AudioChunk>();
        public ChannelReader<AudioChunk> Chunks => this.Channel.Reader;
        public event EventHandler<AudioCaptureFaultEventArgs>? Faulted { add { } remove { } }
        public event EventHandler<AudioLevelEventArgs>? LevelSampled;
        public void Level(float level) => this.LevelSampled?.Invoke(this, new(level));
        /// <summary>
        /// Blocks while primed is reset, holding the orchestrator inside microphone setup.
        /// </summary>
        public void Prime() => primed.Wait();
        public void Begin() { }
        /// <summary>
        /// Completing the channel lets the orchestrator's reader drain what is left and then stop.
        /// </summary>
        public Task StopAsync(CancellationToken ct = default) { log.Enqueue("stop"); this.Channel.Writer.TryComplete(); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { log.Enqueue("capture closed"); return default; }
    }
}
