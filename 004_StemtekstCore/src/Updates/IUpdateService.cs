/*
 * Declares the update seams: IUpdateBackend downloads and restarts, IUpdateService polls and takes
 * the restart request, and UpdatePollOptions sets the timing. The default is a first check after
 * one minute, then one every four hours.
 */
namespace Stemtekst.Core.Updates;

public interface IUpdateBackend
{
    /// <summary>True once an update is downloaded and ready to apply.</summary>
    Task<bool> DownloadPendingUpdateAsync(CancellationToken ct);

    void ApplyAndRestart();
}

public sealed record UpdatePollOptions(TimeSpan FirstCheckAfter, TimeSpan Interval)
{
    public static UpdatePollOptions Default { get; } = new(TimeSpan.FromMinutes(1), TimeSpan.FromHours(4));
}

public interface IUpdateService : IDisposable
{
    event EventHandler? UpdatePending;

    void Start();

    void RestartToApplyUpdate();
}
