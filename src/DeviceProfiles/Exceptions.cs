using System;

namespace DeviceProfiles;

/// <summary>
/// Timeout raised after invalid-request replies; callers can still catch it as TimeoutException.
/// </summary>
internal sealed class ExchangeTimeoutException : TimeoutException
{
    public ExchangeTimeoutException(string message)
        : base(message)
    {
    }
}

public sealed class DeviceStatusException : InvalidOperationException
{
    public byte Status { get; }
}
