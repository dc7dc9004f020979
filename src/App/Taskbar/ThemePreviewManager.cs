using Microsoft.UI.Dispatching;

namespace EasyBluetooth.Services;

/// <summary>
/// Timed preview of a premium skin for non-members: the skin is applied without being stored, a
/// countdown runs, and at its end the previous skin comes back and PreviewExpired is raised.
/// </summary>
public static class ThemePreviewManager
{
    public const int PreviewSeconds = 60;

    private static DispatcherQueueTimer? _timer;
    private static int _remainingSeconds;
    private static ThemeService.ThemeSkin _previewSkin;
    private static ThemeService.ThemeSkin _previousSkin;

    public static bool IsPreviewing { get; private set; }

    /// <summary>Total seconds of the preview that just started.</summary>
    public static event Action<int>? PreviewStarted;

    /// <summary>Seconds left, once a second.</summary>
    public static event Action<int>? CountdownTick;

    /// <summary>The previewed skin, after the time ran out and the previous skin came back.</summary>
    public static event Func<ThemeService.ThemeSkin, Task>? PreviewExpired;

    public static event Action? PreviewCancelled;

    public static void StartPreview(ThemeService.ThemeSkin skin)
    {
        if (!IsPreviewing)
        {
            _previousSkin = ThemeService.CurrentSkin;
        }
        StopTimer();
        _previewSkin = skin;
        _remainingSeconds = PreviewSeconds;
        IsPreviewing = true;
        ThemeService.ApplySkinCore(skin, force: true, persist: false);

        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue != null)
        {
            _timer = queue.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += OnTick;
            _timer.Start();
        }
        PreviewStarted?.Invoke(PreviewSeconds);
    }

    private static void OnTick(DispatcherQueueTimer sender, object args)
    {
        _remainingSeconds--;
        if (_remainingSeconds > 0)
        {
            CountdownTick?.Invoke(_remainingSeconds);
            return;
        }
        _ = ExpireAsync();
    }

    private static async Task ExpireAsync()
    {
        if (!IsPreviewing) return;
        StopTimer();
        IsPreviewing = false;
        ThemeService.ApplySkin(_previousSkin, true);
        var handlers = PreviewExpired;
        if (handlers == null) return;
        foreach (Func<ThemeService.ThemeSkin, Task> handler in handlers.GetInvocationList())
        {
            try
            {
                await handler(_previewSkin);
            }
            catch (Exception ex)
            {
                Logger.Warn("[ThemePreview] expiry handler failed: " + ex.Message);
            }
        }
    }

    /// <summary>Ends the preview at once and puts the previous skin back.</summary>
    public static void CancelPreview()
    {
        if (!IsPreviewing) return;
        StopTimer();
        IsPreviewing = false;
        ThemeService.ApplySkin(_previousSkin, true);
        PreviewCancelled?.Invoke();
    }

    /// <summary>
    /// Ends the preview after a purchase: the previewed skin stays and is stored.
    /// </summary>
    public static void ExpirePreview()
    {
        if (!IsPreviewing) return;
        StopTimer();
        IsPreviewing = false;
        ThemeService.ApplySkin(_previewSkin, true);
        PreviewCancelled?.Invoke();
    }

    /// <summary>
    /// Ends the preview without touching the skin; the caller then applies one of its own (a
    /// member picking a skin).
    /// </summary>
    public static void StopTimers()
    {
        bool wasPreviewing = IsPreviewing;
        StopTimer();
        IsPreviewing = false;
        if (wasPreviewing) PreviewCancelled?.Invoke();
    }

    private static void StopTimer()
    {
        if (_timer == null) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }
}
