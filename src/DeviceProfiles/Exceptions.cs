/*
 * Defines two exception types for device exchanges: a timeout subtype that marks timeouts
 * involving request re-sends, and a status failure carrying the device's raw status byte.
 */
using System;

namespace DeviceProfiles;

internal sealed class ExchangeTimeoutException : TimeoutException
{
    public ExchangeTimeoutException(string message)
        : base(message)
    {
    }
}

public sealed class DeviceStatusException : InvalidOperationException
{
    public DeviceStatusException(byte control, byte op, byte status)
        : base($"Device answered 0x{control:X2}/0x{op:X2} with status 0x{status:X2}")
    {
        Status = status;
    }

    public byte Status { get; }
}
