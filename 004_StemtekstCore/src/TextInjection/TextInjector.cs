using Microsoft.Extensions.Logging;
using Stemtekst.Core.Clipboard;

namespace Stemtekst.Core.TextInjection;

/// <summary>
/// Pastes through the clipboard, then puts the user's clipboard back. Where nothing can take a
/// paste, the text is left on the clipboard for the user to paste by hand.
/// </summary>
public sealed class TextInjector : ITextInjector
{
    /// <summary>
    /// The target reads the clipboard when it handles the keystroke, after SendInput has returned;
    /// restoring sooner would paste the user's old contents.
    /// </summary>
    private static readonly TimeSpan PasteSettleDelay = TimeSpan.FromMilliseconds(150);

    private readonly IClipboardScribe clipboard;
    private readonly IPasteKeySender pasteKeys;
    private readonly IPasteTargetReader targets;
    private readonly ILogger<TextInjector> log;

    public TextInjector(IClipboardScribe clipboard, IPasteKeySender pasteKeys, IPasteTargetReader targets, ILogger<TextInjector> log)
    {
        this.clipboard = clipboard;
        this.pasteKeys = pasteKeys;
        this.targets = targets;
        this.log = log;
    }

    public async Task<TextInjectionOutcome> InjectAsync(string text, CancellationToken ct)
    {
        var target = this.targets.Read();
        if (!target.CanPaste)
        {
            var copied = await this.clipboard.WriteTextAsync(text, ct);
            this.log.LogInformation("No paste target in {ProcessName}; text left on the clipboard ({Outcome})", target.ProcessName, copied);
            return copied == ClipboardOutcome.Restored ? TextInjectionOutcome.CopiedOnly : TextInjectionOutcome.Failed;
        }

        var snapshot = await this.clipboard.CaptureAsync(ct);
        var restore = true;
        try
        {
            var written = await this.clipboard.WriteTextAsync(text, ct);
            if (written != ClipboardOutcome.Restored)
            {
                // A locked write never touched the clipboard, so the user's contents are still
                // there; any other failure came after the clipboard was emptied.
                restore = written != ClipboardOutcome.SkippedLocked;
                this.log.LogWarning("Could not write the transcript to the clipboard ({Outcome})", written);
                return TextInjectionOutcome.Failed;
            }

            this.pasteKeys.SendPaste();
            // Not cancellable: the keystroke is already sent and the target must read the text first.
            await Task.Delay(PasteSettleDelay, CancellationToken.None);
            return TextInjectionOutcome.Pasted;
        }
        finally
        {
            if (restore)
            {
                // The user's clipboard comes back even when the dictation is cancelled.
                var restored = await this.clipboard.RestoreAsync(snapshot, CancellationToken.None);
                if (restored != ClipboardOutcome.Restored)
                {
                    this.log.LogWarning("Clipboard restore after paste: {Outcome}", restored);
                }
            }
            else
            {
                snapshot.Dispose();
            }
        }
    }
}
