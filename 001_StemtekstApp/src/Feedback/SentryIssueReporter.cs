using Sentry;
using Stemtekst.Core.Feedback;

namespace Stemtekst.App.Feedback;

/// <summary>
/// Sends a problem report as a Sentry message. The user asked for it to be sent, so it does not wait
/// for the crash-reporting toggle; it only needs Sentry to be set up (a DSN).
/// </summary>
internal sealed class SentryIssueReporter : IIssueReporter
{
    public async Task<bool> SendAsync(string message, CancellationToken ct = default)
    {
        if (!SentrySdk.IsEnabled)
        {
            return false;
        }

        SentryId id = SentrySdk.CaptureMessage(message, SentryLevel.Info);
        // A report is usually followed by closing the window or the app, so it is pushed out now.
        await SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).WaitAsync(ct);
        return id != SentryId.Empty;
    }
}
