using Microsoft.Extensions.Logging;
using Velopack;

namespace Zenveza.Sms.App.Services;

/// <summary>A newer release that the update server offers.</summary>
public sealed record AppUpdate(string Version, UpdateInfo Info);

/// <summary>Velopack-аар програмын шинэ хувилбар шалгаж, татаж, суулгана.</summary>
public sealed class UpdateService
{
    private readonly UpdateManager _manager = new(UpdateUrl);
    private readonly ILogger<UpdateService> _logger;
    private AppUpdate? _downloaded;

    public UpdateService(ILogger<UpdateService> logger) => _logger = logger;

    /// <summary>
    /// Шинэчлэлийн серверийн хаяг. Орчны хувьсагчаар солих боломжтой.
    /// </summary>
    public static string UpdateUrl
    {
        get
        {
            var fromEnv = Environment.GetEnvironmentVariable("ZENVEZA_UPDATE_URL");
            return fromEnv is { Length: > 0 } ? fromEnv : "https://beta.smsvendor.example/updates";
        }
    }

    /// <summary>False for a copy run from a build folder, which Velopack cannot update.</summary>
    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>Raised when an update has been downloaded.</summary>
    public event EventHandler<AppUpdate>? UpdateReady;

    /// <summary>Returns the newer release, or null when this one is the latest.</summary>
    public async Task<AppUpdate?> CheckAsync()
    {
        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        return info is null ? null : new AppUpdate(info.TargetFullRelease.Version.ToString(), info);
    }

    /// <summary>Downloads the release, then raises <see cref="UpdateReady"/>.</summary>
    public async Task DownloadAsync(AppUpdate update, Action<int> progress)
    {
        await _manager.DownloadUpdatesAsync(update.Info, progress).ConfigureAwait(false);
        _downloaded = update;
        UpdateReady?.Invoke(this, update);
    }

    /// <summary>Installs the downloaded release and starts it again.</summary>
    public void ApplyAndRestart()
    {
        if (_downloaded is not null)
            _manager.ApplyUpdatesAndRestart(_downloaded.Info);
    }

    /// <summary>Checks and downloads quietly; the download raises <see cref="UpdateReady"/>.</summary>
    public async Task CheckInBackgroundAsync()
    {
        if (!IsInstalled) return;
        try
        {
            var update = await CheckAsync().ConfigureAwait(false);
            if (update is null) return;
            await DownloadAsync(update, _ => { }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background update check failed");
        }
    }
}
