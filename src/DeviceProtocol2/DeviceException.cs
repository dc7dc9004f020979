/*
 * Exception for protocol or service failures that carries only a message.
 */
using System;

namespace DeviceProtocol2;

// Typed protocol/service failure.
internal sealed class DeviceException : Exception
{
  public DeviceException(string message)
    : base(message) { }
}
