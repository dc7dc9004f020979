/*
 * Holds the outcome of a device control request: a success flag and message, plus optional control
 * options, current X and Y values and a confirmed value. The two factories set only Success and
 * Message.
 */
using EasyBluetooth.Models;

namespace Core;

public sealed class DpiControlResult
{
    public IReadOnlyList<DeviceControlOption>? AvailableOptions { get; init; }
    public int? CurrentDpiX { get; init; }
    public int? CurrentDpiY { get; init; }
    public int? ConfirmedValue { get; init; }
    /// <summary>
    /// Kept apart from Success; both factories leave it false and every optional value null.
    /// </summary>
    public bool IsUnconfirmed { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static DpiControlResult CreateSuccess(string message)
    {
        return new DpiControlResult { Success = true, Message = message };
    }

    public static DpiControlResult CreateFailure(string message)
    {
        return new DpiControlResult { Success = false, Message = message };
    }
}
