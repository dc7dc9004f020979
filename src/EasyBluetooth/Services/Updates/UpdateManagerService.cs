/*
 * Wraps a Velopack UpdateManager for a check, download and apply sequence. The first call that
 * finds a non-blank update URL creates the manager, and later calls reuse it. Failures are logged
 * and turned into null, false or a silent return instead of being thrown, so callers must check
 * the return values. ApplyUpdatesAndRestart does nothing unless an earlier check or download has
 * already created the manager.
 */
using Velopack;

namespace EasyBluetooth.Services.Updates;

/// <summary>
/// 官方 Velopack UpdateManager 的轻封装：
/// - 读取配置的更新 URL
/// - 从更新 URL 检查并下载更新
/// - 通过 Velopack 应用更新并重启
/// </summary>
public sealed class UpdateManagerService
{
    private readonly UpdateConfigurationService _configuration;
    /// <summary>
    /// Created lazily from the configured URL and stays null while no URL is set; once created it
    /// is reused, so a later change to the URL does not rebuild it.
    /// </summary>
    private UpdateManager? _updateManager;

    public UpdateManagerService(UpdateConfigurationService configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// 检查是否有可用更新；当尚未配置更新通道时返回 null（不报错）。
    /// </summary>
    public async Task<UpdateInfo?> TryCheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        string url = _configuration.GetUpdateUrl();
        // A blank URL means the channel has no update feed; returning null keeps that case from
        // being reported as an error.
        if (string.IsNullOrWhiteSpace(url))
        {
            Logger.WriteLine("当前渠道未启用自动更新（未配置）。", "TryCheckForUpdatesAsync");
            return null;
        }

        try
        {
            _updateManager ??= new UpdateManager(url);
            var info = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                Logger.WriteLine("未检测到可用更新。", "TryCheckForUpdatesAsync");
                return null;
            }

            Logger.WriteLine("检测到可用更新。\n", "TryCheckForUpdatesAsync");
            return info;
        }
        catch (Exception ex)
        {
            Logger.WriteError("更新检查失败（已忽略）：" + ex.Message, "TryCheckForUpdatesAsync");
            return null;
        }
    }

    /// <summary>
    /// 下载更新包；progress 返回 0~100 的百分比。
    /// </summary>
    public async Task<bool> TryDownloadUpdatesAsync(
        UpdateInfo updateInfo,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (updateInfo is null) return false;

        try
        {
            if (_updateManager is null)
            {
                string url = _configuration.GetUpdateUrl();
                if (string.IsNullOrWhiteSpace(url)) return false;
                _updateManager = new UpdateManager(url);
            }
            // A missing progress callback is replaced with a no-op so the library always receives
            // a delegate.
            await _updateManager.DownloadUpdatesAsync(updateInfo, progress ?? (_ => { }), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteError("下载更新失败（已忽略）：" + ex.Message, "TryDownloadUpdatesAsync");
            return false;
        }
    }

    /// <summary>
    /// 应用更新并重启到新版本；会结束当前进程。
    /// </summary>
    public void ApplyUpdatesAndRestart(UpdateInfo updateInfo, string[]? restartArgs = null)
    {
        if (updateInfo is null) return;
        try
        {
            // Applying needs the manager created by a previous check or download; without one the
            // call returns having done nothing.
            if (_updateManager is null) return;
            var targetFullRelease = updateInfo.TargetFullRelease;
            if (targetFullRelease == null) return;
            // An empty argument array is passed when none is given; on success Velopack exits the
            // current process, so code after this call should not count on running.
            _updateManager.ApplyUpdatesAndRestart(targetFullRelease, restartArgs ?? Array.Empty<string>());
        }
        catch (Exception ex)
        {
            Logger.WriteError("应用更新并重启失败（已忽略）：" + ex.Message, "ApplyUpdatesAndRestart");
        }
    }
}
