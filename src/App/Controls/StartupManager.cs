/*
 * Decides whether the app launches at Windows sign-in, choosing on each call between the packaged
 * StartupTask API and a per-user Run registry value, depending on PackageDetector.IsPackaged. The
 * query methods read the current state, and the set methods enable or disable startup.
 * RefreshRunEntry only rewrites a Run value that already exists, and only when the stored command
 * differs from a freshly built one. BuildRunCommand builds every registry command by trying
 * Velopack locator paths first and then the current process path, and each command carries the
 * startup argument that HasStartupArgument looks for. Errors are logged and swallowed, so queries
 * report false or null instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using EasyBluetooth.Views;
using Microsoft.Win32;
using Velopack.Locators;

using EasyBluetooth.Services;
namespace App.Controls;

/// <summary>
/// 开机自启管理 helper。
/// - MSIX 包版：走 Windows.ApplicationModel.StartupTask（用户可在 Windows 设置里关闭）
/// - 非 MSIX 版：回退到 HKCU\...\Run 注册表
/// </summary>
public static class StartupManager
{
    /// <summary>
    /// Per-user Run key: Windows launches the command stored under each value here when the user
    /// signs in.
    /// </summary>
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "EasyBluetoothMonitor";
    /// <summary>
    /// Must match the StartupTask Id declared in the package manifest; otherwise
    /// StartupTask.GetAsync finds nothing and SetMsixStartupStateAsync logs an error.
    /// </summary>
    private const string MsixStartupTaskId = "EasyBluetoothStartup";
    /// <summary>
    /// Appended to every generated launch command so the started process can tell it was launched
    /// at sign-in.
    /// </summary>
    internal const string StartupArgument = "--startup";

    /// <summary>
    /// Matches each element after trimming and ignoring case, so {"x", " --STARTUP "} returns true;
    /// a null array returns false and null elements never match.
    /// </summary>
    public static bool HasStartupArgument(string[]? args)
    {
        if (args == null)
        {
            return false;
        }

        foreach (var arg in args)
        {
            if (string.Equals(arg?.Trim(), StartupArgument, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>如果已启用自启动，重新生成命令行，与注册表中的不同时写回。</summary>
    public static void RefreshRunEntry()
    {
        if (IsMsixPackage()) return;  // MSIX 版用 StartupTask，不改注册表

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // With no Run key there is nothing to refresh, and this method never creates one.
            if (key == null) return;

            var current = key.GetValue(RunValueName) as string;
            if (current is null || string.IsNullOrWhiteSpace(current))
                return;  // 未启用自启动，不主动创建

            // ProcessPath can be null; it is mapped to empty so both cases hit the same guard.
            var exe = Environment.ProcessPath ?? string.Empty;
            if (string.IsNullOrEmpty(exe))
            {
                Logger.Warn("无法确定进程路径，跳过注册表刷新");
                return;
            }

            // BuildRunCommand can throw FileNotFoundException when even the process path is
            // missing; the catch below logs that as a warning and leaves the value unchanged.
            var expected = BuildRunCommand(exe);
            // Trimmed, case-insensitive comparison avoids rewriting a value that differs only in
            // spacing or letter case.
            if (string.Equals(current.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                return;  // 已经是最新的

            key.SetValue(RunValueName, expected);
            Logger.Info($"注册表命令已更新: {expected}");
        }
        catch (Exception ex)
        {
            Logger.Warn($"刷新自启动命令失败: {ex.Message}");
        }
    }

    /// <summary>读取当前是否启用自启动。MSIX 版从 StartupTask，非 MSIX 从注册表。</summary>
    public static bool QueryStartupEnabled()
    {
        try
        {
            bool isMsix = IsMsixPackage();
            Logger.Info($"IsEnabled: 是否MSIX={isMsix}");

            if (isMsix)
            {
                // A null state, returned when the lookup fails, counts as disabled in
                // IsActiveState.
                var state = GetStartupTaskState();
                var result = IsActiveState(state);
                Logger.Info($"  StartupTask {MsixStartupTaskId} 状态={state}, 返回: {result}");
                return result;
            }

            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(RunValueName);
            // Any value stored under the name counts as enabled, whatever its content.
            var found = value != null;
            Logger.Info($"  注册表状态: {value}, 返回: {found}");
            return found;
        }
        catch (Exception ex)
        {
            Logger.Error($"读取开机自启状态失败: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>异步检查自启动状态（异步友好版本）</summary>
    public static async Task<bool> IsStartupEnabledAsync()
    {
        try
        {
            if (IsMsixPackage())
            {
                var state = await GetStartupTaskStateAsync();
                return IsActiveState(state);
            }

            // 非 MSIX 应用：检查注册表
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(RunValueName);
            return value != null;
        }
        catch
        {
            // Any failure, including registry access errors, reports startup as disabled.
            return false;
        }
    }

    /// <summary>读取当前 StartupTask 状态。仅 MSIX 版可用。</summary>
    public static StartupTaskState? GetStartupTaskState()
    {
        if (!IsMsixPackage()) return null;
        try
        {
            // Blocks the calling thread until the lookup finishes; a failed lookup surfaces
            // through Result as an exception caught below.
            var task = StartupTask.GetAsync(MsixStartupTaskId).AsTask().Result;
            return task?.State;
        }
        catch (Exception ex)
        {
            Logger.Warn($"读取 MSIX StartupTask 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>异步读取当前 StartupTask 状态（避免Task.Run死锁）</summary>
    public static async Task<StartupTaskState?> GetStartupTaskStateAsync()
    {
        if (!IsMsixPackage()) return null;
        try
        {
            // 直接异步调用，避免Task.Run死锁WinUI线程
            var task = await StartupTask.GetAsync(MsixStartupTaskId);
            return task?.State;
        }
        catch (Exception ex)
        {
            Logger.Warn($"读取 MSIX StartupTask 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Policy-enabled counts as on just like user-enabled; null and every disabled state count as
    /// off.
    /// </summary>
    private static bool IsActiveState(StartupTaskState? state) 
    {
        return state == StartupTaskState.Enabled || state == StartupTaskState.EnabledByPolicy;
    }

    /// <summary>
    /// 设置自启动状态（异步版本，避免阻塞UI线程）
    /// </summary>
    public static async Task SetStartupStateAsync(bool startup)
    {
        try
        {
            var isMsix = IsMsixPackage();
            Logger.Info($"设置开机自启: 请求={startup}, 是否MSIX={isMsix}");

            if (isMsix)
            {
                Logger.Info("MSIX 版用 StartupTask");
                await SetMsixStartupStateAsync(startup);
            }
            else
            {
                // 非MSIX版使用注册表，放到后台线程执行
                Logger.Info("非 MSIX 版用注册表 Run 键");
                // SetRunKeyState catches its own exceptions, so this await normally completes even
                // when the registry write fails.
                await Task.Run(() => SetRunKeyState(startup));
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"设置开机自启失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 设置自启动状态（兼容性保留，不推荐使用）
    /// </summary>
    [Obsolete("请使用 SetStartupStateAsync 以避免 MSIX 版本死锁")]
    public static void SetStartupState(bool startup)
    {
        try
        {
            if (IsMsixPackage())
            {
                // Blocks the caller until the packaged request finishes, including any consent
                // prompt the system shows.
                Task.Run(() => SetMsixStartupStateAsync(startup)).Wait();
            }
            else
            {
                SetRunKeyState(startup);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"设置开机自启失败: {ex.Message}", ex);
        }
    }

    private static bool IsMsixPackage() => global::Localization2.PackageDetector.IsPackaged();

    /// <summary>
    /// Failures are only logged, never thrown, so a caller learns the result only by querying the
    /// state again.
    /// </summary>
    private static async Task SetMsixStartupStateAsync(bool startup)
    {
        StartupTask? task = null;
        try
        {
            Logger.Info($"[SetMsixStartupStateAsync] 开始获取StartupTask ID={MsixStartupTaskId}");
            task = await StartupTask.GetAsync(MsixStartupTaskId);

            if (task == null)
            {
                Logger.Error($"找不到 StartupTaskId={MsixStartupTaskId}，请确认 Package.appxmanifest 包含该 StartupTask 且"
                    + " 应用已通过 MSIX 安装");
                return;
            }

            Logger.Info($"当前 MSIX StartupTask.State={task.State}");

            if (startup)
            {
                // 请求启用；系统首启时会弹对话框询问用户是否允许
                Logger.Info($"[SetMsixStartupStateAsync] 调用RequestEnableAsync()...");
                // The returned state may still be disabled, for example when the user refused or
                // policy blocks it; only the two enabled states are treated as success.
                var newState = await task.RequestEnableAsync();
                
                Logger.Info($"RequestEnableAsync 返回: {newState}");

                if (newState == StartupTaskState.Enabled || newState == StartupTaskState.EnabledByPolicy)
                {
                    Logger.Info("开机自启已启用");
                }
                else
                {
                    Logger.Warn(DescribeState(newState));
                }
            }
            else
            {
                // 关闭
                Logger.Info("正在禁用开机自启");
                task.Disable();
                Logger.Info($"开机自启已禁用, 当前状态={task.State}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"MSIX StartupTask 操作失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Produces the log text for a refused enable; any state without its own case, such as plain
    /// Disabled, falls to the unknown-state message.
    /// </summary>
    private static string DescribeState(StartupTaskState state)
    {
        return state switch
        {
            StartupTaskState.DisabledByUser        => "被用户在 Windows 设置里关闭了"
                + "，需要在「设置 -> 应用 -> 启动」里手动重新打开",
            StartupTaskState.DisabledByPolicy      => "被组策略禁用，需要管理员在组策略里解除",
            _                                      => $"未知状态 {state}",
        };
    }

    private static void SetRunKeyState(bool startup)
    {
        try
        {
            // Opened writable because both branches modify the key; a missing key yields null and
            // the change is abandoned.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                Logger.Error("无法打开注册表 Run 键");
                return;
            }

            if (startup)
            {
                var exe = Environment.ProcessPath ?? string.Empty;
                if (string.IsNullOrEmpty(exe))
                {
                    Logger.Error("无法确定进程路径，放弃设置开机自启");
                    return;
                }

                // This may throw when no candidate path exists; the catch below logs the error and
                // leaves the registry unchanged.
                var command = BuildRunCommand(exe);
                key.SetValue(RunValueName, command);
                Logger.Info($"开机自启已开启: {command}");
            }
            else
            {
                // Deleting an absent value is not treated as an error, so disabling twice is
                // harmless.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
                Logger.Info("开机自启已关闭");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"设置注册表开机自启失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 选择自启动命令中的 exe 路径：
    /// 1. 优先用 Velopack 的 UpdateExePath
    /// 2. 其次用 Velopack 的 AppContentDir，再其次用根目录
    /// 3. 最后兜底：当前进程的可执行路径
    /// </summary>
    private static string BuildRunCommand(string rawExePath)
    {
        // The Velopack attempt returns null on any miss or error; the fallback then either returns
        // a command or throws.
        return TryGetUpdateExePath(rawExePath)
            ?? GetCurrentProcessFallback(rawExePath);
    }

    private static string? TryGetUpdateExePath(string rawExePath)
    {
        try
        {
            var locator = VelopackLocator.Current;
            if (locator == null)
            {
                Logger.Info($"VelopackLocator.Current 为 null，跳过 UpdateExePath 路径，用原始 {rawExePath}");
                return null;
            }

            // A portable layout skips every Velopack candidate and uses the raw process path
            // instead.
            if (locator.IsPortable)
            {
                Logger.Info($"Velopack 管理的是 portable 布局，跳过 UpdateExePath 路径，用原始 {rawExePath}");
                return null;
            }

            var rootDir = locator.RootAppDir ?? string.Empty;
            // Velopack paths are used only when the running exe sits under RootAppDir, so a copy
            // run from elsewhere registers its own path.
            if (string.IsNullOrWhiteSpace(rootDir) || !IsUnderRoot(rawExePath, rootDir))
            {
                Logger.Info($"原始路径不在 Velopack 根目录下，跳过 UpdateExePath 路径，用原始 {rawExePath}");
                return null;
            }

            var updatePath = locator.UpdateExePath ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(updatePath) && File.Exists(updatePath))
            {
                // Starts the app through the Velopack update executable, which is given the app
                // exe name and forwards "--startup" as that process's argument.
                var command = $"\"{updatePath}\" --processStart EasyBluetooth.exe --process-start-args \"{StartupArgument}\"";
                Logger.Info($"Velopack UpdateExePath 命中: {command}");
                return command;
            }

            // A null AppContentDir combines with an empty string, giving a path relative to the
            // current directory.
            var appExe = Path.Combine(locator.AppContentDir ?? string.Empty, DesktopApp.ExeFileName);
            if (File.Exists(appExe))
            {
                Logger.Info($"Velopack AppContentDir 命中: {appExe}");
                return $"\"{appExe}\" {StartupArgument}";
            }

            var fallback = Path.Combine(rootDir, DesktopApp.ExeFileName);
            if (File.Exists(fallback))
            {
                Logger.Info($"Velopack RootAppDir 命中: {fallback}");
                return $"\"{fallback}\" {StartupArgument}";
            }

            // Returning null hands control to GetCurrentProcessFallback, which checks the raw path
            // itself.
            Logger.Warn("按 Velopack locator 候选路径都不存在，尝试原始路径");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn($"解析 Velopack 路径失败: {ex.Message}");
            return null;
        }
    }

    private static string GetCurrentProcessFallback(string rawExePath)
    {
        // Throws instead of registering a command for a file that does not exist; callers catch
        // and log this.
        if (!File.Exists(rawExePath))
        {
            throw new FileNotFoundException("无法确定进程路径", rawExePath);
        }

        // The literal here equals StartupArgument, so HasStartupArgument also detects this form.
        var command = $"\"{rawExePath}\" --startup";
        Logger.Info($"当前进程可执行路径有效，使用兜底回退: {command}");
        return command;
    }

    /// <summary>
    /// Performs a case-insensitive prefix test on full paths. A separator is appended to the root
    /// first, so a root of C:\App matches C:\App\a.exe but not C:\Apps\a.exe. Blank inputs, or
    /// paths that GetFullPath rejects, return false.
    /// </summary>
    private static bool IsUnderRoot(string candidatePath, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(rootPath))
        {
            return false;
        }

        try
        {
            var normalizedCandidate = Path.GetFullPath(candidatePath.Trim());
            var normalizedRoot = Path.GetFullPath(rootPath.Trim());

            if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalizedRoot += Path.DirectorySeparatorChar;
            }

            return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
