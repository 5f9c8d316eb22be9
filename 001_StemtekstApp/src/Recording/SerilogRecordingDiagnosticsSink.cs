using Serilog;
using Stemtekst.Core.Recording;

namespace Stemtekst.App.Recording;

/// <summary>One structured log event per dictation, so timings can be read from the log files.</summary>
internal sealed class SerilogRecordingDiagnosticsSink(ILogger log) : IRecordingDiagnosticsSink
{
    public void Record(RecordingDiagnostics diagnostics) =>
        log.Information(
            "Dictation {Action} ended {Outcome}: {RecordedMs} ms recorded in {Chunks} chunks, {TranscribingMs} ms transcribing",
            diagnostics.Action,
            diagnostics.Outcome,
            (long)diagnostics.Recorded.TotalMilliseconds,
            diagnostics.Chunks,
            (long)diagnostics.Transcribing.TotalMilliseconds);
}
