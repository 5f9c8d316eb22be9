/*
 * Tests the order of clipboard and keyboard calls that the text injector makes, using fakes that
 * all append to one shared list so each test can assert the exact sequence. When the paste target
 * can be pasted into, the expected order is capture, write, paste, restore. When it cannot, only
 * the write happens and the outcome is CopiedOnly. A write that reports SkippedLocked is expected
 * to give Failed, with no paste or restore, and the captured payload disposed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Stemtekst.Core.Clipboard;
using Stemtekst.Core.TextInjection;

namespace Stemtekst.Core.Tests.TextInjection;

public class TextInjectorTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with an empty call log.
    /// </summary>
    private readonly List<string> calls = [];

    [Fact]
    public async Task Pastes_between_capture_and_restore()
    {
        var outcome = await this.Injector(canPaste: true, ClipboardOutcome.Restored).InjectAsync("hei", default);

        Assert.Equal(TextInjectionOutcome.Pasted, outcome);
        Assert.Equal(["capture", "write hei", "paste", "restore"], this.calls);
    }

    [Fact]
    public async Task Without_a_paste_target_leaves_the_text_on_the_clipboard()
    {
        var outcome = await this.Injector(canPaste: false, ClipboardOutcome.Restored).InjectAsync("hei", default);

        Assert.Equal(TextInjectionOutcome.CopiedOnly, outcome);
        Assert.Equal(["write hei"], this.calls);
    }

    [Fact]
    public async Task A_locked_clipboard_fails_without_pasting_and_releases_the_snapshot()
    {
        var scribe = new FakeScribe(this.calls, ClipboardOutcome.SkippedLocked);
        var injector = new TextInjector(scribe, new FakeKeys(this.calls), new FakeTarget(true), NullLogger<TextInjector>.Instance);

        var outcome = await injector.InjectAsync("hei", default);

        Assert.Equal(TextInjectionOutcome.Failed, outcome);
        Assert.Equal(["capture", "write hei"], this.calls);
        // Restore is never called in this case, so disposal of the payload shows that the injector
        // releases the snapshot itself.
        Assert.True(scribe.Payload.Disposed);
    }

    /// <summary>
    /// The write outcome passed in here is what the fake scribe returns from WriteTextAsync.
    /// </summary>
    private TextInjector Injector(bool canPaste, ClipboardOutcome write) =>
        new(new FakeScribe(this.calls, write), new FakeKeys(this.calls), new FakeTarget(canPaste), NullLogger<TextInjector>.Instance);

    private sealed class FakeScribe(List<string> calls, ClipboardOutcome write) : IClipboardScribe
    {
        public FakePayload Payload { get; } = new();

        public Task<ClipboardSnapshot> CaptureAsync(CancellationToken ct)
        {
            calls.Add("capture");
            // Every capture wraps the same payload object, so a test can check afterwards whether
            // it was disposed.
            return Task.FromResult(new ClipboardSnapshot(this.Payload));
        }

        public Task<ClipboardOutcome> WriteTextAsync(string text, CancellationToken ct)
        {
            calls.Add("write " + text);
            return Task.FromResult(write);
        }

        public Task<ClipboardOutcome> RestoreAsync(ClipboardSnapshot snapshot, CancellationToken ct)
        {
            calls.Add("restore");
            return Task.FromResult(ClipboardOutcome.Restored);
        }
    }

    private sealed class FakePayload : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() => this.Disposed = true;
    }

    private sealed class FakeKeys(List<string> calls) : IPasteKeySender
    {
        public void SendPaste() => calls.Add("paste");
    }

    private sealed class FakeTarget(bool canPaste) : IPasteTargetReader
    {
        public PasteTarget Read() => new(canPaste, "notepad");
    }
}
