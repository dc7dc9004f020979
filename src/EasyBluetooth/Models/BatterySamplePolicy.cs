/*
 * Accepts a battery reading as a history sample only when it is non-negative, supported, awake,
 * not cached and not a placeholder.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 判断本次读取到的电量是否可以作为一次真实连接过程的样本。
/// 睡眠状态下的缓存值和占位样本不能写进历史，否则会把睡眠时长画成连接下降。
/// </summary>
internal static class BatterySamplePolicy
{
    internal static bool IsRealSample(int battery, bool unsupported, bool isSleeping, bool isFromCache, bool isPlaceholder)
    {
        return battery >= 0 && !unsupported && !isSleeping && !isFromCache && !isPlaceholder;
    }
}
