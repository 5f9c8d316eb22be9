/*
 * Captures microphone audio and turns it into 16 kHz mono 16-bit chunks that readers take from a
 * channel. Prime opens the device, builds the conversion chain, and starts both recording and a
 * long-running consumer task. Begin changes the state so the consumer sends chunks to the channel
 * instead of the pre-roll buffer. StopAsync stops recording, signals end of input, waits for the
 * consumer to drain, then completes the channel and tears down the pipeline. The capture callback
 * and the consumer share the buffered provider and the dataReady event; faults from the callback,
 * the stop event or the first-audio watchdog complete the channel with an exception and raise
 * Faulted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Stemtekst.Core.Audio;

namespace Stemtekst.Audio;

/// <summary>
/// WASAPI shared-mode capture against the default communications capture endpoint. Captured frames are resampled to
/// 16 kHz mono PCM16 on a dedicated consumer task and emitted as quarter-second framed chunks onto
/// a bounded consumer channel. Chunks captured during hotkey-handler latency are retained in a pre-roll buffer and
/// flushed in order on <see cref="Begin"/>.
/// </summary>
/// <remarks>
/// The WASAPI data-available callback runs on a thread owned by the endpoint and must not be hijacked by a
/// synchronous handler; the callback only enqueues raw capture-format bytes into an internal buffer and raises an
/// event-set, and the sample-rate conversion and emission run on the consumer task. Devices hot-unplugged mid-capture
/// raise <see cref="AudioCaptureFaultEventArgs.Error"/> = <see cref="AudioCaptureError.DeviceInvalidated"/> and the
/// channel transitions to completed with an error.
/// </remarks>
public sealed class WasapiAudioCapture : IAudioCapture, IAsyncDisposable
{
    /// <summary>
    /// Capacity handed to the pre-roll buffer; at 0.25 s per chunk, eight chunks cover two seconds
    /// of audio captured before Begin.
    /// </summary>
    private const int PreRollChunks = 8;
    /// <summary>
    /// Writes use TryWrite, so once 64 chunks (16 s of audio) sit unread, further chunks are
    /// dropped and logged rather than blocking the consumer.
    /// </summary>
    private const int ConsumerChannelCapacity = 64;
    /// <summary>
    /// With DiscardOnBufferOverflow set, raw capture bytes beyond five seconds that the consumer
    /// has not read are discarded.
    /// </summary>
    private const int SourceBufferSeconds = 5;
    /// <summary>
    /// Longest the consumer waits on dataReady before polling the provider again, so a missed
    /// signal delays reading by at most this much.
    /// </summary>
    private const int ReadIdleSleepMs = 5;
    /// <summary>
    /// If no nonempty callback arrives within this many milliseconds of Prime, the watchdog raises
    /// a Timeout fault.
    /// </summary>
    private const int FirstAudioWatchdogMs = 5000;
    private const double LevelGain = 8.0;

    /// <summary>
    /// HRESULTs that ClassifyFailure recognises; the unchecked cast keeps the high bit so they
    /// compare equal to COMException.HResult.
    /// </summary>
    private const int HrDeviceInvalidated = unchecked((int)0x88890004);
    private const int HrDeviceInUse = unchecked((int)0x8889000A);
    private const int HrServiceNotRunning = unchecked((int)0x88890017);
    private const int HrAccessDenied = unchecked((int)0x80070005);
    private const int HrNotFound = unchecked((int)0x80070490);

    /// <summary>
    /// Moves Idle, Priming, Primed, Begun, Stopping, Stopped; a failed Prime returns to Idle. Prime
    /// accepts only Idle, so a stopped instance cannot be primed again.
    /// </summary>
    private enum State
    {
        Idle,
        Priming,
        Primed,
        Begun,
        Stopping,
        Stopped
    }

    private readonly ILogger<WasapiAudioCapture> logger;
    private readonly Channel<AudioChunk> consumerChannel;
    private readonly PreRollBuffer preRoll = new(PreRollChunks);
    private readonly AutoResetEvent dataReady = new(false);
    private readonly object stateGate = new();

    /// <summary>
    /// Kept as an int so the callback, watchdog and consumer threads can read it with Volatile
    /// outside the lock.
    /// </summary>
    private int stateValue = (int)State.Idle;
    /// <summary>
    /// Set to 1 by StopAsync once recording has stopped; it lets the consumer treat an empty read
    /// as end of input rather than a pause.
    /// </summary>
    private int noMoreInputFlag;
    /// <summary>
    /// 0 until decided, 1 when the first nonempty callback wins, 2 when the watchdog fires first;
    /// CompareExchange lets only one of them act.
    /// </summary>
    private int firstAudioReceived;

    private string deviceFriendlyName = "<unknown>";
    private MMDeviceEnumerator? enumerator;
    private MMDevice? device;
    private WasapiCapture? capture;
    private BufferedWaveProvider? sourceBuffer;
    private SampleToWaveProvider16? framedProvider;
    private CancellationTokenSource? consumerCts;
    private Task? consumerTask;
    private TaskCompletionSource<bool>? captureStoppedTcs;
    private Timer? firstAudioWatchdog;

    /// <summary>
    /// Incremented for each chunk, so the first gets 1; pre-roll chunks are numbered too, keeping
    /// capture order.
    /// </summary>
    private long sequenceIndex;
    private long primeTicks;
    private long beginTicks;
    private long chunksEmitted;

    /// <summary>Initializes the capture with its logger.</summary>
    public WasapiAudioCapture(ILogger<WasapiAudioCapture> logger)
    {
        this.logger = logger;
        // Only the consumer loop writes chunks; completion can also come from RaiseFault or
        // StopAsync on other threads.
        this.consumerChannel = Channel.CreateBounded<AudioChunk>(new BoundedChannelOptions(ConsumerChannelCapacity)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
    }

    /// <summary>Gets the reader for framed chunks; completed by <see cref="StopAsync"/>.</summary>
    public ChannelReader<AudioChunk> Chunks => consumerChannel.Reader;

    /// <summary>Raised at most once on a capture-side fault.</summary>
    public event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

    /// <summary>Raised from the consumer task with the input level of each ~32 ms block of resampled audio once begun.</summary>
    public event EventHandler<AudioLevelEventArgs>? LevelSampled;

    /// <inheritdoc />
    public void Prime()
    {
        // Check and transition happen under the lock so two concurrent Prime calls cannot both
        // leave Idle.
        lock (stateGate)
        {
            var current = (State)Volatile.Read(ref stateValue);
            if (current != State.Idle)
            {
                throw new InvalidOperationException($"Prime called in state {current}");
            }

            Volatile.Write(ref stateValue, (int)State.Priming);
        }

        try
        {
            // The pipeline needs the opened device, and the consumer reads the provider the
            // pipeline builds, so this order is required.
            OpenDevice();
            BuildPipeline();
            capture!.StartRecording();
            StartConsumerTask();
            primeTicks = Stopwatch.GetTimestamp();
            firstAudioWatchdog = new Timer(OnFirstAudioWatchdog, null, FirstAudioWatchdogMs, Timeout.Infinite);
        }
        catch (Exception ex)
        {
            // Going back to Idle lets Prime be retried; DisposePipeline releases whatever had been
            // created before the failure.
            lock (stateGate)
            {
                Volatile.Write(ref stateValue, (int)State.Idle);
            }
            DisposePipeline();
            // An AudioCaptureException thrown by OpenDevice keeps its own error code through
            // ClassifyFailure.
            var (err, message) = ClassifyFailure(ex);
            logger.LogError(ex, "audio.prime_failed error={Error} device={DeviceFriendlyName}", err, deviceFriendlyName);
            throw new AudioCaptureException(err, message, ex);
        }

        lock (stateGate)
        {
            Volatile.Write(ref stateValue, (int)State.Primed);
        }

        var captured = capture!.WaveFormat;
        logger.LogInformation(
            "audio.primed device={DeviceFriendlyName} source_sample_rate={SourceSampleRate} source_channels={SourceChannels} source_bits={SourceBits}",
            deviceFriendlyName, captured.SampleRate, captured.Channels, captured.BitsPerSample);
    }

    /// <inheritdoc />
    public void Begin()
    {
        lock (stateGate)
        {
            var current = (State)Volatile.Read(ref stateValue);
            if (current != State.Primed)
            {
                throw new InvalidOperationException($"Begin called in state {current}");
            }

            Volatile.Write(ref stateValue, (int)State.Begun);
            beginTicks = Stopwatch.GetTimestamp();
        }

        // Wakes the consumer at once; pre-roll chunks are flushed ahead of the first chunk it
        // emits after this state change.
        dataReady.Set();
        // Example: with a Stopwatch.Frequency of 10,000,000 and 1,500,000 ticks between Prime and
        // Begin, the gap logs as 150 ms.
        var gapMs = (long)(((beginTicks - primeTicks) * 1000.0) / Stopwatch.Frequency);
        logger.LogInformation("audio.begin gap_ms={BeginGapMs}", gapMs);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // The lock only snapshots fields and sets Stopping; all waiting happens outside it.
        Task? awaiter;
        WasapiCapture? toStop;
        TaskCompletionSource<bool>? capturedStopped;
        lock (stateGate)
        {
            var current = (State)Volatile.Read(ref stateValue);
            // Stopping an idle or already stopped instance does nothing, so DisposeAsync after
            // StopAsync is harmless.
            if (current == State.Idle || current == State.Stopped)
            {
                return;
            }

            Volatile.Write(ref stateValue, (int)State.Stopping);
            awaiter = consumerTask;
            toStop = capture;
            capturedStopped = captureStoppedTcs;
        }

        // Recording stops before the end-of-input flag is set, so the last callback's bytes reach
        // the buffer before the consumer treats an empty read as final.
        toStop?.StopRecording();
        if (capturedStopped != null)
        {
            try
            {
                // Waits at most one second for RecordingStopped; on timeout or caller cancellation
                // it logs and carries on.
                await capturedStopped.Task.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                logger.LogWarning(ex, "audio.recording_stopped_timeout");
            }
            catch (OperationCanceledException ex)
            {
                logger.LogInformation(ex, "audio.stop_canceled_by_caller");
            }
        }

        // The flag plus the signal wakes the consumer so it can flush a partial chunk and exit.
        Volatile.Write(ref noMoreInputFlag, 1);
        dataReady.Set();

        if (awaiter != null)
        {
            try
            {
                // Allows two seconds for the drain; on timeout the consumer is cancelled and
                // awaited so it no longer reads the provider once it is disposed.
                await awaiter.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                logger.LogWarning(ex, "audio.consumer_drain_timeout");
                if (consumerCts != null)
                {
                    await consumerCts.CancelAsync().ConfigureAwait(false);
                }
                try
                {
                    await awaiter.ConfigureAwait(false);
                }
                catch (OperationCanceledException cex)
                {
                    logger.LogInformation(cex, "audio.consumer_cancelled_after_drain_timeout");
                }
            }
            catch (OperationCanceledException ex)
            {
                logger.LogInformation(ex, "audio.stop_awaiter_canceled");
                // The consumer still reads the provider, so it is cancelled and awaited before the
                // pipeline below is disposed.
                if (consumerCts != null)
                {
                    await consumerCts.CancelAsync().ConfigureAwait(false);
                }
                await awaiter.ConfigureAwait(false);
            }
        }

        // Completing only after the consumer has finished lets readers get the final partial
        // chunk; if a fault already completed the writer, TryComplete does nothing.
        consumerChannel.Writer.TryComplete();
        DisposePipeline();
        lock (stateGate)
        {
            Volatile.Write(ref stateValue, (int)State.Stopped);
        }
        logger.LogInformation("audio.stopped chunks_emitted={ChunksEmitted} preroll_dropped={PreRollDropped}", chunksEmitted, preRoll.DroppedCount);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The event is disposed only after StopAsync has awaited the consumer task that waits on
        // it.
        await StopAsync().ConfigureAwait(false);
        dataReady.Dispose();
    }

    private void OpenDevice()
    {
        enumerator = new MMDeviceEnumerator();
        try
        {
            // Uses the Communications role; a not-found HRESULT is turned into NoDevice, other COM
            // errors reach Prime's classifier.
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch (COMException ex) when (ex.HResult == HrNotFound)
        {
            throw new AudioCaptureException(AudioCaptureError.NoDevice, "no default capture device", ex);
        }

        deviceFriendlyName = device.FriendlyName ?? "<unknown>";
    }

    private void BuildPipeline()
    {
        // RunContinuationsAsynchronously keeps StopAsync's continuation off the thread that raises
        // RecordingStopped.
        captureStoppedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // In shared mode the capture format is whatever the endpoint reports, which is why the
        // chain below converts channels and rate.
        capture = new WasapiCapture(device!, useEventSync: true)
        {
            ShareMode = AudioClientShareMode.Shared
        };
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;

        var capturedFormat = capture.WaveFormat;
        // ReadFully = false makes Read return 0 when empty, which the consumer loop uses to tell
        // idle and end of input apart.
        sourceBuffer = new BufferedWaveProvider(capturedFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(SourceBufferSeconds),
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };

        // Example: 48 kHz stereo is averaged to mono, resampled to 16000 Hz and then made 16-bit;
        // 16 kHz mono input skips both middle stages.
        ISampleProvider chain = sourceBuffer.ToSampleProvider();
        if (capturedFormat.Channels == 2)
        {
            chain = new StereoToMonoSampleProvider(chain)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f
            };
        }
        else if (capturedFormat.Channels > 2)
        {
            // The stereo mixer rejects wider formats, so a mic array keeps only its first channel.
            chain = new MultiplexingSampleProvider([chain], 1);
        }

        if (capturedFormat.SampleRate != 16000)
        {
            chain = new WdlResamplingSampleProvider(chain, 16000);
        }

        // Two bytes per sample, so the consumer's 8000-byte frame holds 4000 samples, 250 ms at 16
        // kHz.
        framedProvider = new SampleToWaveProvider16(chain);
    }

    private void StartConsumerTask()
    {
        consumerCts = new CancellationTokenSource();
        var token = consumerCts.Token;
        // LongRunning gives the blocking loop a dedicated thread instead of holding a pool thread.
        consumerTask = Task.Factory.StartNew(
            () => ConsumerLoop(token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Only the first nonempty callback logs latency and disposes the watchdog; setting the
        // flag also stops a later watchdog tick from faulting.
        if (e.BytesRecorded > 0 && Interlocked.CompareExchange(ref firstAudioReceived, 1, 0) == 0)
        {
            var latencyMs = (long)(((Stopwatch.GetTimestamp() - primeTicks) * 1000.0) / Stopwatch.Frequency);
            logger.LogInformation("audio.first_chunk_latency_ms={FirstAudioLatencyMs}", latencyMs);
            firstAudioWatchdog?.Dispose();
            firstAudioWatchdog = null;
        }

        try
        {
            // Nothing is added once DisposePipeline has cleared the buffer.
            sourceBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            dataReady.Set();
        }
        catch (InvalidOperationException ex)
        {
            RaiseFault(AudioCaptureError.Internal, "buffered provider rejected samples", ex);
        }
    }

    private void OnFirstAudioWatchdog(object? state)
    {
        // Claiming 0 to 2 means a late first callback neither logs latency nor touches the timer.
        if (Interlocked.CompareExchange(ref firstAudioReceived, 2, 0) != 0)
        {
            return;
        }

        var current = (State)Volatile.Read(ref stateValue);
        // No fault is raised if stopping has begun or a failed Prime returned to Idle.
        if (current == State.Stopping || current == State.Stopped || current == State.Idle)
        {
            return;
        }

        RaiseFault(
            AudioCaptureError.Timeout,
            $"no audio received within {FirstAudioWatchdogMs} ms of Prime",
            new TimeoutException($"audio watchdog expired after {FirstAudioWatchdogMs} ms"));
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Releases StopAsync's wait whether recording ended normally or with an error.
        captureStoppedTcs?.TrySetResult(true);
        if (e.Exception == null)
        {
            return;
        }

        var (err, message) = ClassifyFailure(e.Exception);
        if (err == AudioCaptureError.Unknown && e.Exception is COMException com && com.HResult == HrDeviceInvalidated)
        {
            err = AudioCaptureError.DeviceInvalidated;
        }

        RaiseFault(err, message, e.Exception);
    }

    /// <summary>
    /// Reads converted PCM16 into an 8000-byte frame, feeds the level meter and emits each full
    /// frame. It exits on cancellation, or when input has ended and a read returns 0; then a
    /// partial frame, say 3000 bytes, becomes a shorter final chunk.
    /// </summary>
    private void ConsumerLoop(CancellationToken token)
    {
        const int framedBytes = 8000;
        var framed = new byte[framedBytes];
        var framedFill = 0;
        var preRollDrained = false;

        // 1024 bytes is 512 samples, 32 ms at 16 kHz, one level reading.
        var levelBytes = new byte[1024];
        var levelFill = 0;

        while (!token.IsCancellationRequested)
        {
            var toRead = framedBytes - framedFill;
            var read = framedProvider!.Read(framed, framedFill, toRead);
            if (read > 0)
            {
                var fresh = framed.AsSpan(framedFill, read);
                AccumulateLevel(levelBytes, ref levelFill, fresh);
                framedFill += read;
                if (framedFill >= framedBytes)
                {
                    EmitChunk(framed, framedBytes, ref preRollDrained);
                    framedFill = 0;
                }
            }
            else if (Volatile.Read(ref noMoreInputFlag) == 1)
            {
                if (framedFill > 0)
                {
                    EmitChunk(framed, framedFill, ref preRollDrained);
                }
                break;
            }
            else
            {
                // Woken early by a callback, Begin or StopAsync; otherwise retries after the idle
                // timeout.
                dataReady.WaitOne(ReadIdleSleepMs);
            }
        }
    }

    /// <summary>Folds fresh resampled PCM16 bytes into the fixed-size input-level buffer, raising one reading per full buffer once begun.</summary>
    private void AccumulateLevel(byte[] levelBuffer, ref int levelFill, ReadOnlySpan<byte> fresh)
    {
        var consumed = 0;
        while (consumed < fresh.Length)
        {
            // Example: with levelFill 800 and 1500 fresh bytes, it takes 224 (a reading), then
            // 1024 (another reading), leaving 252 in the buffer.
            var take = Math.Min(fresh.Length - consumed, levelBuffer.Length - levelFill);
            fresh.Slice(consumed, take).CopyTo(levelBuffer.AsSpan(levelFill));
            levelFill += take;
            consumed += take;
            if (levelFill >= levelBuffer.Length)
            {
                levelFill = 0;
                // Buffers filled before Begin are discarded without a reading.
                var current = (State)Volatile.Read(ref stateValue);
                if (current == State.Begun || current == State.Stopping)
                {
                    LevelSampled?.Invoke(this, new AudioLevelEventArgs(AudioLevelMeter.Rms16(levelBuffer, LevelGain)));
                }
            }
        }
    }

    private void EmitChunk(byte[] residual, int length, ref bool preRollDrained)
    {
        // The frame buffer is reused by the loop, so each chunk needs its own copy.
        var payload = new byte[length];
        Buffer.BlockCopy(residual, 0, payload, 0, length);
        // The timestamp is the time of emission, not of capture.
        var chunk = new AudioChunk(payload, Interlocked.Increment(ref sequenceIndex), DateTime.UtcNow.Ticks);
        var current = (State)Volatile.Read(ref stateValue);
        // Stopping is included so audio drained during StopAsync still reaches the channel.
        if (current == State.Begun || current == State.Stopping)
        {
            // The pre-roll is drained once, just before the first chunk after Begin, so sequence
            // order is kept in the channel.
            if (!preRollDrained)
            {
                foreach (var pre in preRoll.Drain())
                {
                    WriteToConsumer(pre);
                }
                preRollDrained = true;
            }

            WriteToConsumer(chunk);
        }
        else
        {
            preRoll.Add(chunk);
        }
    }

    private void WriteToConsumer(AudioChunk chunk)
    {
        // TryWrite never blocks; it returns false when the channel is full or already completed,
        // and the chunk is then dropped.
        if (consumerChannel.Writer.TryWrite(chunk))
        {
            Interlocked.Increment(ref chunksEmitted);
        }
        else
        {
            logger.LogWarning("audio.channel_full dropped_sequence={Sequence}", chunk.SequenceIndex);
        }
    }

    private void RaiseFault(AudioCaptureError error, string message, Exception cause)
    {
        logger.LogError(cause, "audio.fault error={Error} message={Message}", error, message);
        var args = new AudioCaptureFaultEventArgs(error, message, cause);
        // The channel completes with the exception before Faulted is raised, so readers see the
        // error when they reach the end.
        consumerChannel.Writer.TryComplete(new AudioCaptureException(error, message, cause));
        Faulted?.Invoke(this, args);
    }

    private void DisposePipeline()
    {
        // Each field is null-checked, so this also handles a pipeline that Prime built only in
        // part; handlers are removed before the capture is disposed.
        firstAudioWatchdog?.Dispose();
        firstAudioWatchdog = null;
        if (capture != null)
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            try
            {
                capture.Dispose();
            }
            catch (COMException ex)
            {
                logger.LogWarning(ex, "audio.capture_dispose_com_exception");
            }
            capture = null;
        }
        device?.Dispose();
        device = null;
        enumerator?.Dispose();
        enumerator = null;
        sourceBuffer = null;
        framedProvider = null;
        consumerCts?.Dispose();
        consumerCts = null;
    }

    private static (AudioCaptureError Error, string Message) ClassifyFailure(Exception ex)
    {
        // Checks run in order: access denial, COM errors by HRESULT, already-classified
        // AudioCaptureExceptions keeping their error, and anything else as Internal. An unlisted
        // HRESULT is reported as Unknown with its value in eight hex digits.
        if (ex is UnauthorizedAccessException)
        {
            return (AudioCaptureError.Denied, "access denied to default capture device");
        }

        if (ex is COMException com)
        {
            return com.HResult switch
            {
                HrDeviceInvalidated => (AudioCaptureError.DeviceInvalidated, "device invalidated"),
                HrDeviceInUse => (AudioCaptureError.DeviceInUse, "device in use"),
                HrServiceNotRunning => (AudioCaptureError.Internal, "windows audio service not running"),
                HrAccessDenied => (AudioCaptureError.Denied, "access denied"),
                HrNotFound => (AudioCaptureError.NoDevice, "no default capture device"),
                _ => (AudioCaptureError.Unknown, $"com hresult 0x{com.HResult:X8}")
            };
        }

        if (ex is AudioCaptureException typed)
        {
            return (typed.Error, typed.Message);
        }

        return (AudioCaptureError.Internal, ex.Message);
    }
}
