/*
 * Runs one dictation at a time, tracked in the single session field under the lock. A press
 * creates the session and primes capture on the pool. RunAsync then gets a token, opens the socket
 * and pumps audio chunks until the release, and finally fetches the transcript, pastes it and
 * appends it to history. Cancel, an audio fault or a matching release act on the session through
 * its cancellation source or its release signal. EndAsync disposes the socket and the capture and
 * clears the session so the next press can start. Diagnostics are recorded last.
 */
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Account;
using Stemtekst.Core.Audio;
using Stemtekst.Core.Bubble;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.TextInjection;
using Stemtekst.Core.Transcribe;

namespace Stemtekst.Core.Recording;

/// <summary>
/// One dictation at a time: the press primes the microphone at once, off the hook's thread (its
/// pre-roll keeps the first words), the account and server are reached in the background, and the
/// release ends the audio and pastes the transcript.
/// </summary>
public sealed class DictationOrchestrator(
    IHotkeyHook hook,
    IAudioCaptureFactory captures,
    IAudioFaultBus faults,
    IDictationSocketFactory sockets,
    IAccountSession account,
    ITextInjector injector,
    IBubbleController bubble,
    ITranscriptHistoryStore history,
    IRecordingDiagnosticsSink diagnostics,
    TimeProvider time,
    ILogger<DictationOrchestrator> log) : IDictationOrchestrator
{
    private const string SignInText = "Logg inn for å diktere.";
    private const string MicrophoneText = "Mikrofonen kunne ikke brukes.";
    private const string FailedText = "Diktering mislyktes. Prøv igjen.";

    private readonly object gate = new();
    private Session? session;

    public event EventHandler? SignInRequired;

    public bool HotkeysSuppressed { get; set; }

    /// <summary>
    /// Dispose removes these same three handlers and then cancels any live session.
    /// </summary>
    public void Start()
    {
        hook.Pressed += this.OnPressed;
        hook.Released += this.OnReleased;
        faults.Faulted += this.OnFaulted;
    }

    public void Cancel()
    {
        lock (this.gate)
        {
            // Cancel only signals the token. The running RunAsync ends through its own catch and
            // finally blocks.
            this.session?.Cancellation.Cancel();
        }
    }

    public void Dispose()
    {
        hook.Pressed -= this.OnPressed;
        hook.Released -= this.OnReleased;
        faults.Faulted -= this.OnFaulted;
        this.Cancel();
    }

    private void OnPressed(object? sender, HotkeyEventArgs e)
    {
        Session current;
        lock (this.gate)
        {
            // A press while a session exists, even a press of the other action's hotkey, is
            // dropped rather than queued.
            if (this.HotkeysSuppressed || this.session is not null)
            {
                return;
            }

            // PressedAt comes from the TimeProvider, not from the timestamps carried in e.
            current = this.session = new Session(e.Action, time.GetTimestamp());
        }

        // Off the hook thread: opening the device is slow, and a slow hook callback makes Windows
        // drop the hook. The pre-roll still keeps what was said before the device was up.
        _ = Task.Run(() => this.StartAsync(current));
    }

    private async Task StartAsync(Session s)
    {
        try
        {
            s.Capture = captures.Create();
            s.Capture.Prime();
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Microphone could not be primed");
            bubble.ShowNotice(new BubbleNotice(MicrophoneText));
            // Capture may still be null here if Create threw; EndAsync skips it and clears the
            // session.
            await this.EndAsync(s, null).ConfigureAwait(false);
            return;
        }

        // The badge first: the bubble places itself from its size when it is shown.
        bubble.SetTranslating(s.Action == HotkeyAction.Translate);
        bubble.SetState(BubbleState.Recording);
        s.Capture.LevelSampled += (_, level) => bubble.SetAudioLevel(level.Level);
        await this.RunAsync(s).ConfigureAwait(false);
    }

    private void OnReleased(object? sender, HotkeyEventArgs e)
    {
        lock (this.gate)
        {
            // Only the first release of the same action counts. A release that arrives before
            // RunAsync reaches WhenAny still completes the task, so the recording then stops at
            // once.
            if (this.session is { } current && current.Action == e.Action && !current.Released.Task.IsCompleted)
            {
                current.ReleasedAt = time.GetTimestamp();
                current.Released.TrySetResult();
            }
        }
    }

    private void OnFaulted(object? sender, AudioCaptureFaultEventArgs e)
    {
        lock (this.gate)
        {
            if (this.session is { } current)
            {
                // Faulted is set before the cancel so that RunAsync's catch filters treat it as a
                // capture fault, not a user cancel.
                current.Faulted = true;
                current.Cancellation.Cancel();
            }
        }
    }

    private async Task RunAsync(Session s)
    {
        var ct = s.Cancellation.Token;
        IDictationSocket? socket = null;
        var outcome = "Empty";
        try
        {
            // A null token throws into the sign-in branch below.
            var token = await account.GetAccessTokenAsync(ct).ConfigureAwait(false)
                ?? throw new DictationUnauthorizedException("Not signed in.");
            socket = await sockets.ConnectAsync(token, s.Action == HotkeyAction.Translate, ct).ConfigureAwait(false);
            // Begin runs only after the token and the socket are ready, so a sign-in or connect
            // failure never starts the recording.
            s.Capture.Begin();
            var pump = this.PumpAsync(s, socket, ct);
            // A pump that fails or is cancelled while the key is still held ends the session at once.
            await Task.WhenAny(s.Released.Task, pump).ConfigureAwait(false);
            // This is reached on release: the capture is stopped, then the pump is awaited to its
            // end. If the pump finished first, the await below rethrows its exception.
            if (!pump.IsCompleted)
            {
                await s.Capture.StopAsync(ct).ConfigureAwait(false);
            }

            await pump.ConfigureAwait(false);

            bubble.SetState(BubbleState.Transcribing);
            s.TranscribingFrom = time.GetTimestamp();
            // A blank transcript skips injection and history, and outcome stays Empty.
            var text = await socket.FinishAsync(ct).ConfigureAwait(false);
            s.TranscribingTo = time.GetTimestamp();
            bubble.SetState(BubbleState.Hidden);
            if (!string.IsNullOrWhiteSpace(text))
            {
                var injected = await injector.InjectAsync(text, ct).ConfigureAwait(false);
                outcome = injected.ToString();
                // Any result other than Pasted shows a notice, worded by whether the text was only
                // copied.
                if (injected != TextInjectionOutcome.Pasted)
                {
                    bubble.ShowNotice(new BubbleNotice(injected == TextInjectionOutcome.CopiedOnly
                        ? "Teksten ligger på utklippstavlen."
                        : "Teksten kunne ikke limes inn."));
                }

                // History is appended whatever the injection result, as long as the text was not
                // blank.
                history.Append(new TranscriptEntry(time.GetUtcNow(), s.Action, text));
            }
        }
        catch (DictationUnauthorizedException)
        {
            outcome = "SignInRequired";
            bubble.SetState(BubbleState.Hidden);
            bubble.ShowPersistentNotice(new BubbleNotice(SignInText));
            SignInRequired?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception) when (ct.IsCancellationRequested && !s.Faulted)
        {
            // A cancel from Cancel, suspend or lock ends here with no notice. A cancel caused by a
            // fault fails this filter and falls to the next catch.
            outcome = "Cancelled";
            bubble.SetState(BubbleState.Hidden);
        }
        catch (Exception ex)
        {
            // Example: after an audio fault even an OperationCanceledException reports
            // CaptureFault and shows the microphone notice.
            outcome = s.Faulted || ex is AudioCaptureException ? "CaptureFault" : "Failed";
            log.LogWarning(ex, "Dictation failed");
            bubble.SetState(BubbleState.Hidden);
            bubble.ShowNotice(new BubbleNotice(outcome == "Failed" ? FailedText : MicrophoneText));
        }
        finally
        {
            await this.EndAsync(s, socket).ConfigureAwait(false);
            // Recorded runs from press to release, or to now if no release came. Transcribing
            // stays zero unless FinishAsync returned.
            diagnostics.Record(new RecordingDiagnostics(
                s.Action,
                time.GetElapsedTime(s.PressedAt, s.ReleasedAt ?? time.GetTimestamp()),
                s.Chunks,
                s.TranscribingTo is { } to ? time.GetElapsedTime(s.TranscribingFrom, to) : TimeSpan.Zero,
                outcome));
        }
    }

    private async Task PumpAsync(Session s, IDictationSocket socket, CancellationToken ct)
    {
        await foreach (var chunk in s.Capture.Chunks.ReadAllAsync(ct).ConfigureAwait(false))
        {
            await socket.SendAsync(chunk, ct).ConfigureAwait(false);
            // Counted after each successful send, so Chunks is the number of chunks handed to the
            // socket.
            s.Chunks++;
        }
    }

    private async Task EndAsync(Session s, IDictationSocket? socket)
    {
        // Dispose errors are logged, not rethrown, so the finally always frees the session.
        try
        {
            if (socket is not null)
            {
                await socket.DisposeAsync().ConfigureAwait(false);
            }

            if (s.Capture is not null)
            {
                await s.Capture.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Dictation did not close cleanly");
        }
        finally
        {
            lock (this.gate)
            {
                // Clearing the field under the same lock as Cancel and OnFaulted means neither can
                // reach the source once it is disposed below.
                this.session = null;
                s.Cancellation.Dispose();
            }
        }
    }

    private sealed class Session(HotkeyAction action, long pressedAt)
    {
        public HotkeyAction Action { get; } = action;

        // Set on the pool thread before anything reads it; null only when Create failed.
        public IAudioCapture Capture { get; set; } = null!;

        public long PressedAt { get; } = pressedAt;

        public CancellationTokenSource Cancellation { get; } = new();

        /// <summary>
        /// TrySetResult runs in OnReleased under the lock. Asynchronous continuations keep RunAsync
        /// from resuming inline on that thread.
        /// </summary>
        public TaskCompletionSource Released { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public long? ReleasedAt { get; set; }

        public long TranscribingFrom { get; set; }

        public long? TranscribingTo { get; set; }

        public long Chunks { get; set; }

        public bool Faulted { get; set; }
    }
}
