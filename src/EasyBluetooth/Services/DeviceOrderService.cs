/*
 * Persists a user-defined device order as a JSON string array in AppSettings and applies it to
 * lists of DeviceModel. Each device is matched to the stored order through its identity keys:
 * order key, then DeviceId, then Name. Its position is the first stored slot that one of these
 * keys hits. New devices are appended, and reordering the visible list rewrites only the slots
 * those devices hold. The service also finds insertion points and sorts device lists. Every read
 * and write goes through LoadOrder and SaveOrder, which normalise the ids.
 */
using System.Text.Json;
using App.Controls;
using Core;
using EasyBluetooth.Models;

namespace EasyBluetooth.Services;

/// <summary>
/// 设备顺序状态服务。
/// </summary>
public static class DeviceOrderService
{
    /// <summary>
    /// Produces compact JSON with no indentation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    public static string[] LoadOrder()
    {
        try
        {
            var json = AppSettings.DeviceOrderJson;
            // The "[]" check skips the parser for the value SaveOrder writes when the order is
            // empty.
            if (string.IsNullOrWhiteSpace(json) || json == "[]")
            {
                return Array.Empty<string>();
            }

            var ids = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            return DeviceIdOrdering.NormalizeIds(ids);
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and treated as an empty order.
            Logger.Error("DeviceOrderService 状态读取失败: " + ex.Message, "Services", "DeviceOrder", 35);
            return Array.Empty<string>();
        }
    }

    public static void SaveOrder(IEnumerable<string>? deviceIds)
    {
        try
        {
            var normalized = DeviceIdOrdering.NormalizeIds(deviceIds);
            // An empty order is stored as the literal "[]".
            AppSettings.DeviceOrderJson = normalized.Length == 0
                ? "[]"
                : JsonSerializer.Serialize(normalized, JsonOptions);

            Logger.Info($"DeviceOrderService 状态已更新，数量: {normalized.Length}", "Services", "DeviceOrder", 53);
        }
        catch (Exception ex)
        {
            Logger.Error("DeviceOrderService 状态保存失败: " + ex.Message, null, "Services", "DeviceOrder", 57);
        }
    }

    public static string GetOrderKey(DeviceModel? device)
    {
        // Devices whose DeviceId counts as a target record id get no order key.
        if (device is null || DeviceIdentity.IsTargetRecordId(device.DeviceId))
        {
            return string.Empty;
        }

        // 仅当 UserConfigKey 非空时才使用它，空时回退到 DeviceId / Name。
        return string.IsNullOrWhiteSpace(device.UserConfigKey)
            ? device.DeviceId ?? device.Name ?? string.Empty
            : device.UserConfigKey;
    }

    public static string[] GetOrderKeys(IEnumerable<DeviceModel>? devices)
    {
        return DeviceIdOrdering.NormalizeIds(
            (devices ?? Array.Empty<DeviceModel>()).Select(GetOrderKey));
    }

    public static void RememberDevices(IEnumerable<DeviceModel>? devices)
    {
        if (devices is null)
        {
            return;
        }

        var currentOrder = LoadOrder();
        var ordered = new List<string>(currentOrder);
        var appliedDevices = new List<string>();

        foreach (var device in devices)
        {
            var key = GetOrderKey(device);
            // A device is skipped if any of its identity keys already has a slot.
            if (string.IsNullOrWhiteSpace(key) ||
                ResolveIndex(device, ordered) >= 0)
            {
                continue;
            }

            appliedDevices.Add(key);
        }

        // Duplicate keys within one batch are collapsed by AppendMissingIds.
        var nextOrder = DeviceIdOrdering.AppendMissingIds(ordered, appliedDevices);
        // Settings are written only when the order actually changed, ignoring case.
        if (!nextOrder.SequenceEqual(currentOrder, StringComparer.OrdinalIgnoreCase))
        {
            SaveOrder(nextOrder);
        }
    }

    public static void RememberDevice(DeviceModel? device)
    {
        if (device is not null)
        {
            RememberDevices([device]);
        }
    }

    public static void ApplyVisibleOrder(IEnumerable<DeviceModel>? visibleDevices)
    {
        var visibleOrder = GetOrderKeys(visibleDevices);
        // An empty visible list leaves the stored order untouched.
        if (visibleOrder.Length == 0)
        {
            return;
        }

        SaveOrder(DeviceIdOrdering.ReorderVisibleIds(LoadOrder(), visibleOrder));
    }

    public static int GetInsertIndex(IList<DeviceModel> devices, DeviceModel device)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(device);

        // Remembering the device first gives it a slot, unless it has no order key, in which case
        // it goes to the end.
        RememberDevice(device);
        var ordered = LoadOrder();
        var targetIndex = ResolveIndex(device, ordered);
        if (targetIndex < 0)
        {
            return devices.Count;
        }

        // The method returns the position before the first other device stored later. For example,
        // with order [A,B,C] and list [A,C], inserting B (slot 1) returns 1, the index of C.
        // Devices without a slot are passed over.
        for (var i = 0; i < devices.Count; i++)
        {
            var current = devices[i];
            if (ReferenceEquals(current, device))
            {
                continue;
            }

            var currentIndex = ResolveIndex(current, ordered);
            if (currentIndex >= 0 && currentIndex > targetIndex)
            {
                return i;
            }
        }

        return devices.Count;
    }

    public static IEnumerable<DeviceModel> OrderDevices(
        IEnumerable<DeviceModel>? devices,
        IEnumerable<string>? orderedDeviceIds = null)
    {
        if (devices is null)
        {
            return Enumerable.Empty<DeviceModel>();
        }

        // The stored order is read once, when the method is called, but the returned query is lazy
        // and enumerates devices only when it is consumed.
        var ordered = DeviceIdOrdering.NormalizeIds(orderedDeviceIds ?? LoadOrder());
        if (ordered.Length == 0)
        {
            return devices;
        }

        return devices
            .Select((device, inputIndex) => new
            {
                device,
                inputIndex,
                orderIndex = ResolveIndex(device, ordered),
            })
            .OrderBy(item => item.orderIndex >= 0 ? item.orderIndex : int.MaxValue)
            .ThenBy(item => item.inputIndex)
            .Select(item => item.device);
    }

    public static void ForgetDevice(string? primaryDeviceId)
    {
        if (string.IsNullOrWhiteSpace(primaryDeviceId))
        {
            return;
        }

        // Only an exact case-insensitive match of this id is removed; other aliases of the device
        // remain.
        SaveOrder(LoadOrder().Where(id => !string.Equals(id, primaryDeviceId, StringComparison.OrdinalIgnoreCase)));
        Logger.Info($"DeviceOrderService 创建独立排序组: {primaryDeviceId}", "Services", "DeviceOrder", 202);
    }

    private static int ResolveIndex(DeviceModel? device, IReadOnlyList<string> ordered)
    {
        if (device is null)
        {
            return -1;
        }

        // Keys are tried in priority order, so a match on the order key wins even if DeviceId or
        // Name sits in an earlier slot.
        foreach (var id in EnumerateIdentityKeys(device))
        {
            for (var i = 0; i < ordered.Count; i++)
            {
                if (string.Equals(ordered[i], id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Yields up to three distinct keys. Case-insensitive duplicates of an earlier key are skipped.
    /// A target record still yields its DeviceId and Name, because its order key is empty.
    /// </summary>
    private static IEnumerable<string> EnumerateIdentityKeys(DeviceModel device)
    {
        var order = GetOrderKey(device);
        if (!string.IsNullOrWhiteSpace(order))
        {
            yield return order;
        }

        if (!string.IsNullOrWhiteSpace(device.DeviceId) &&
            !string.Equals(device.DeviceId, order, StringComparison.OrdinalIgnoreCase))
        {
            yield return device.DeviceId;
        }

        if (!string.IsNullOrWhiteSpace(device.Name) &&
            !string.Equals(device.Name, order, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(device.Name, device.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            yield return device.Name;
        }
    }
}
