/*
 * Wraps the Windows App SDK notification manager. It obtains the default manager lazily, registers
 * it once, and reports whether toasts can be shown as an `EventKind` plus an `AvailabilityResult`.
 * Every toast goes through `ShowCore`, which first reruns the availability check (registering on
 * first use) and then shows the toast under the same lock. A clicked toast's argument string is
 * forwarded through `NotificationInvoked`. `Unregister` drops the manager and the registration
 * flag so that the next check starts over.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using EasyBluetooth.Services;
using Localization;

namespace Localization2;

public sealed class NotificationService
{
    // 使用对象锁保护 _isRegistered，防止并发注册/注销导致的竞态条件
    private readonly object _syncRoot = new();
    private AppNotificationManager? _manager;
    private bool _isRegistered;

    public event Action<string>? NotificationInvoked;

    /// <summary>
    /// Holds the last status recorded by a check or a failed show, and stays `Err` until the first
    /// check.
    /// </summary>
    public EventKind Availability { get; private set; } = EventKind.Err;

    public AvailabilityResult GetAvailability()
    {
        return CheckAvailability();
    }

    public AvailabilityResult CheckAvailability()
    {
        lock (_syncRoot)
        {
            try
            {
                // When the platform does not support app notifications, the result is `Warn` and
                // no registration is attempted.
                if (!AppNotificationManager.IsSupported())
                {
                    Availability = EventKind.Warn;
                    global::EasyBluetooth.Services.Logger.Warn(StringTable.bfY(), StringTable.bfy(), StringTable.bfZ());
                    return AvailabilityResult.Fail(Availability, StringTable.bfz());
                }
                if (_manager == null)
                {
                    _manager = AppNotificationManager.Default;
                }
                if (!_isRegistered)
                {
                    // Removing the handler before adding it keeps a single subscription, even if
                    // an earlier attempt subscribed and then `Register` threw.
                    _manager.NotificationInvoked -= OnNotificationInvoked;
                    _manager.NotificationInvoked += OnNotificationInvoked;
                    _manager.Register();
                    // The flag is set only after `Register` returns. If `Register` throws, the
                    // next check tries again.
                    _isRegistered = true;
                    global::EasyBluetooth.Services.Logger.Info(StringTable.bGA(), StringTable.bfy(), StringTable.bfZ());
                }
                var setting = _manager.Setting;
                if (setting != AppNotificationSetting.Enabled)
                {
                    // `Unsupported` maps to `Warn`, while any of the disabled settings maps to
                    // `Fatal`.
                    Availability = setting == AppNotificationSetting.Unsupported
                        ? EventKind.Warn
                        : EventKind.Fatal;
                    global::EasyBluetooth.Services.Logger.Warn($"{StringTable.bGa()}{setting}", StringTable.bfy(), StringTable.bfZ());
                    return AvailabilityResult.Fail(
                        Availability,
                        $"{StringTable.bGB()}{setting}{StringTable.Lk()}");
                }
                Availability = EventKind.Ok;
                return AvailabilityResult.Ok();
            }
            catch (Exception ex)
            {
                // Any exception during the check yields `Err`, and its `HResult` is carried in the
                // result.
                Availability = EventKind.Err;
                global::EasyBluetooth.Services.Logger.Info($"{StringTable.bGb()}{ex.GetType().Name}{StringTable.LH()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.pW()}{ex.Message}", ex, StringTable.bfy(), StringTable.bfZ());
                return AvailabilityResult.Fail(Availability, ex.Message, ex.HResult);
            }
        }
    }

    public AvailabilityResult ShowNotificationWithCode(string contentText, int progress)
    {
        try
        {
            var builder = new AppNotificationBuilder();
            // Both builders set the same argument key with different values. The value arrives
            // inside the argument string that `NotificationInvoked` subscribers receive.
            builder.AddArgument(StringTable.bGC(), StringTable.bGc());
            builder.AddText(StringTable.bGD());
            // The progress number sits between two fixed strings; progress 40 produces the content
            // text, the first string, 40 and the second string.
            builder.AddText($"{contentText}{StringTable.bGd()}{progress}{StringTable.bGE()}");

            var appNotification = builder.BuildNotification();
            // The title and text passed on here serve only as log labels, because the notification
            // is already built.
            return ShowCore(
                appNotification,
                StringTable.bGe(),
                $"{StringTable.bGF()}{contentText}{StringTable.bGf()}{progress}");
        }
        catch (Exception ex)
        {
            // A builder failure is reported the same way as a failed show, so `Availability`
            // becomes `Fatal`.
            return HandleShowFailure(
                StringTable.bGG(),
                $"{StringTable.bGF()}{contentText}{StringTable.bGf()}{progress}",
                ex);
        }
    }

    public AvailabilityResult ShowNotification(string title, string contentText)
    {
        try
        {
            var builder = new AppNotificationBuilder();
            builder.AddArgument(StringTable.bGC(), StringTable.bGg());
            builder.AddText(title);
            builder.AddText(contentText);

            var appNotification = builder.BuildNotification();
            return ShowCore(appNotification, StringTable.bGH(), StringTable.bGh());
        }
        catch (Exception ex)
        {
            return HandleShowFailure(StringTable.bGI(), StringTable.bGh(), ex);
        }
    }

    /// <summary>
    /// The settings window's test toast: a plain title and text notification.
    /// </summary>
    public AvailabilityResult SendToast(string title, string contentText) => ShowNotification(title, contentText);

    public void Unregister()
    {
        lock (_syncRoot)
        {
            if (_manager == null)
            {
                return;
            }
            try
            {
                // The handler is detached even when registration never succeeded.
                _manager.NotificationInvoked -= OnNotificationInvoked;
                if (_isRegistered)
                {
                    _manager.Unregister();
                    global::EasyBluetooth.Services.Logger.Info(StringTable.bGi(), StringTable.bGJ(), StringTable.bfZ());
                }
            }
            catch (Exception ex)
            {
                global::EasyBluetooth.Services.Logger.Warn($"{StringTable.bGj()}{ex.GetType().Name}{StringTable.LH()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.pW()}{ex.Message}", StringTable.bGJ(), StringTable.bfZ());
            }
            finally
            {
                // The reset runs even if `Unregister` throws, so the next `CheckAvailability`
                // subscribes and registers again.
                _isRegistered = false;
                _manager = null;
            }
        }
    }

    private AvailabilityResult ShowCore(AppNotification notification, string title, string contentText)
    {
        // The check takes and releases the lock itself and performs lazy registration, so the
        // first toast also registers the app.
        var result = CheckAvailability();
        if (!result.Success)
        {
            global::EasyBluetooth.Services.Logger.Warn($"{StringTable.bGK()}{title}{StringTable.bGk()}{result.Availability}{StringTable.bGL()}{contentText}", StringTable.bGl(), StringTable.bfZ());
            return result;
        }
        lock (_syncRoot)
        {
            try
            {
                // A successful check has just assigned `_manager`, which is why the null-forgiving
                // operator is used.
                _manager!.Show(notification);
                global::EasyBluetooth.Services.Logger.Info($"{StringTable.bGM()}{title}{StringTable.bGL()}{contentText}", StringTable.bGl(), StringTable.bfZ());
                return AvailabilityResult.Ok();
            }
            catch (Exception ex)
            {
                return HandleShowFailure(title, contentText, ex);
            }
        }
    }

    private AvailabilityResult HandleShowFailure(string title, string contentText, Exception ex)
    {
        // Every show failure is recorded as `Fatal`, whatever the exception type.
        Availability = EventKind.Fatal;
        global::EasyBluetooth.Services.Logger.Info($"{StringTable.bGm()}{title}{StringTable.bGL()}{contentText}{StringTable.bGN()}{ex.GetType().Name}{StringTable.LH()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.pW()}{ex.Message}", ex, StringTable.bGn(), StringTable.bfZ());
        return AvailabilityResult.Fail(Availability, ex.Message, ex.HResult);
    }

    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        try
        {
            // A null argument becomes an empty string. Exceptions thrown by subscribers are logged
            // here and do not reach the notification manager's callback.
            NotificationInvoked?.Invoke(args.Argument ?? string.Empty);
        }
        catch (Exception ex)
        {
            global::EasyBluetooth.Services.Logger.Warn(StringTable.bGO() + ex.Message, StringTable.bGo(), StringTable.bfZ());
        }
    }
}
