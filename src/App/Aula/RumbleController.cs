/*
 * Plays a sequence of 8-byte vibration frames through Windows.Gaming.Input on the single attached
 * controller that matches the main VID/PID. It enumerates raw controllers, pairs each one with its
 * Gamepad view and requires exactly one such pair. It then validates and applies the frames in
 * order, pausing between them. Any failure is logged and returned as false, and the motors are
 * zeroed unless the whole sequence was applied.
 */
using App.Controls;
using EasyBluetooth.Services;
using Windows.Gaming.Input;

namespace App.Aula;

internal static class RumbleController
{
    public static bool TrySendVibration(
        System.Collections.Generic.IReadOnlyList<byte[]> reports,
        string deviceName,
        System.Threading.CancellationToken cancellationToken)
    {
        System.Collections.Generic.List<RawGameController> rawControllers;
        System.Collections.Generic.List<ControllerPair> xboxStyleControllers;

        try
        {
            // Enumeration failures are caught here, so the method returns false instead of
            // throwing.
            rawControllers = RawGameController.RawGameControllers
                .Where(IsBetopTarget)
                .ToList();

            xboxStyleControllers = rawControllers
                .Select(rawController => new ControllerPair(
                    rawController,
                    Windows.Gaming.Input.Gamepad.FromGameController(rawController)))
                .Where(pair => pair.Gamepad is not null)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Error(
                $"振动请求：设备 {deviceName} 失败，无法枚举原野硬件设备。{ex.GetType().Name}: {ex.Message}");
            return false;
        }

        // Both zero matches and several matches are refused. The log records the raw count and the
        // Gamepad-compatible count, so the two failure stages can be told apart.
        if (xboxStyleControllers.Count != 1)
        {
            Logger.Error(
                $"振动请求：设备 {deviceName} 失败，期望 VID=0x{ProtocolConstants.MainVendorId:X4}, PID=0x{ProtocolConstants.MainProductId:X4}，匹配到的设备上下文数：{rawControllers.Count}，解析出的 XInput 兼容会话数：{xboxStyleControllers.Count}");
            return false;
        }

        var (rawController, gamepad) = xboxStyleControllers[0];
        var vibrationSucceeded = false;

        try
        {
            if (AppSettings.EnableVerboseTrace)
            {
                Logger.Error(
                    $"振动请求：设备 {deviceName} 已绑定 Gamepad 会话。队列长度={reports.Count}, 稳定间隔(ms)={ProtocolConstants.RumbleIntervalMs}, 设备={DescribeController(rawController)}");
            }

            for (var reportIndex = 0; reportIndex < reports.Count; reportIndex++)
            {
                // Cancellation is checked before each frame. The resulting
                // OperationCanceledException lands in the catch below, so cancelling returns false
                // and stops the motors.
                cancellationToken.ThrowIfCancellationRequested();

                var report = reports[reportIndex];
                // A bad frame stops the sequence partway through. Frames already applied stay in
                // effect until the finally block zeroes the motors.
                if (!ProtocolConstants.TryParseRumble(report, out var vibration, out var validationError))
                {
                    Logger.Error(
                        $"振动请求：设备 {deviceName} 第 {reportIndex + 1}/{reports.Count} 帧校验失败：{validationError}");
                    return false;
                }

                gamepad.Vibration = new GamepadVibration
                {
                    LeftMotor = vibration.LeftMotor,
                    RightMotor = vibration.RightMotor
                };

                if (AppSettings.EnableVerboseTrace)
                {
                    Logger.Error(
                        $"振动请求：设备 {deviceName} 第 {reportIndex + 1}/{reports.Count} 帧已应用，左机 0x{vibration.LeftMotorRaw:X2}, 右机 0x{vibration.RightMotorRaw:X2}");
                }

                // There is no pause after the last frame, so its vibration is still running when
                // the method returns true. For example, three frames take two 50 ms pauses.
                if (reportIndex < reports.Count - 1)
                {
                    Thread.Sleep(ProtocolConstants.RumbleIntervalMs);
                }
            }

            // This flag is set just before returning, so the finally block leaves the last
            // vibration running only on success.
            vibrationSucceeded = true;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(
                $"振动请求：设备 {deviceName} 写入时发生异常，{ex.GetType().Name}: {ex.Message}, 设备={DescribeController(rawController)}");
            return false;
        }
        finally
        {
            if (!vibrationSucceeded)
            {
                try
                {
                    gamepad.Vibration = new GamepadVibration();
                }
                catch
                {
                    // 最终停转失败不能掩盖原始写入失败。
                }
            }
        }
    }

    private static string DescribeController(RawGameController controller)
    {
        return $"DisplayName={controller.DisplayName}, DeviceId={controller.NonRoamableId}";
    }

    private static bool IsBetopTarget(RawGameController controller)
    {
        return controller.HardwareVendorId == ProtocolConstants.MainVendorId
            && controller.HardwareProductId == ProtocolConstants.MainProductId;
    }

    private sealed record ControllerPair(RawGameController RawController, Gamepad Gamepad);
}
