using Stemtekst.Core.Transcribe;
using Stemtekst.Core.Updates;
using Velopack;

namespace Stemtekst.App.Updates;

/// <summary>Checks and downloads updates from the server's Velopack feed.</summary>
internal sealed class VelopackUpdateBackend : IUpdateBackend
{
    private UpdateManager? manager;
    private UpdateInfo? downloaded;

    public async Task<bool> DownloadPendingUpdateAsync(CancellationToken ct)
    {
        // Made on first use so a failure surfaces in the update service's log, not at startup.
        this.manager ??= new UpdateManager(ServiceEndpoints.UpdateFeed);
        // A run from a build folder is not installed and has nothing to update.
        if (!this.manager.IsInstalled)
        {
            return false;
        }

        UpdateInfo? info = await this.manager.CheckForUpdatesAsync();
        if (info is null)
        {
            return false;
        }

        await this.manager.DownloadUpdatesAsync(info, cancelToken: ct);
        this.downloaded = info;
        return true;
    }

    public void ApplyAndRestart()
    {
        if (this.manager is not null && this.downloaded is not null)
        {
            this.manager.ApplyUpdatesAndRestart(this.downloaded);
        }
    }
}
