using Velopack;
using Velopack.Locators;

namespace service;

public record UpdateCheckOutcome(bool HasUpdate, string? AvailableVersion, bool UpToDate, string? Error);

public record UpdateApplyOutcome(bool Success, string Message);

/// <summary>
/// Version and updates through Velopack, from the feed (a URL or a folder) that the UpdateFeed
/// setting names. Only an installed copy can check and update.
/// </summary>
public class UpdateService
{
    readonly UpdateManager _manager;
    readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;
    UpdateInfo? _lastFound;

    public UpdateService(string feed, Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime, IVelopackLocator? locator = null)
    {
        _manager = new UpdateManager(feed, null, locator);
        _lifetime = lifetime;
    }

    public bool IsInstalled => _manager.IsInstalled;

    public string CurrentVersion => _manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "";

    public async Task<UpdateCheckOutcome> CheckAsync()
    {
        try
        {
            _lastFound = await _manager.CheckForUpdatesAsync();
            return _lastFound == null
                ? new UpdateCheckOutcome(false, null, true, null)
                : new UpdateCheckOutcome(true, _lastFound.TargetFullRelease.Version.ToString(), false, null);
        }
        catch (Exception ex)
        {
            return new UpdateCheckOutcome(false, null, false, ex.Message);
        }
    }

    /// <summary>
    /// Downloads the update the last check found and has Velopack apply it once this process has
    /// exited; then stops the host so the service comes back on the new version.
    /// </summary>
    public async Task<UpdateApplyOutcome> ApplyAsync()
    {
        if (_lastFound == null) return new UpdateApplyOutcome(false, "Check for updates first.");
        try
        {
            await _manager.DownloadUpdatesAsync(_lastFound);
            _manager.WaitExitThenApplyUpdates(_lastFound.TargetFullRelease, silent: true, restart: true);
        }
        catch (Exception ex)
        {
            return new UpdateApplyOutcome(false, ex.Message);
        }
        _lifetime?.StopApplication();
        return new UpdateApplyOutcome(true, $"Updating to {_lastFound.TargetFullRelease.Version}; the service restarts shortly.");
    }
}
