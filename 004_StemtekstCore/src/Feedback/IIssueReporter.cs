namespace Stemtekst.Core.Feedback;

public interface IIssueReporter
{
    /// <summary>False when the report could not be sent.</summary>
    Task<bool> SendAsync(string message, CancellationToken ct = default);
}
