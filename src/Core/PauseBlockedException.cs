/*
 * Thrown by PauseGate when inactivity blocks an operation.
 */
using System;

namespace Core;

internal sealed class PauseBlockedException : OperationCanceledException
{
#region Public and internal API
    public PauseBlockedException()
    {
    }
#endregion
}
