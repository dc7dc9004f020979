namespace Localization2;

public static class AvailabilityChecks {
    /// <summary>
    /// Reports whether the given state is the warning state.
    /// </summary>
    public static bool IsWarning(EventKind kind) {
        // True only for Warn; Ok and every other state give false.
        return kind == EventKind.Warn;
    }

    /// <summary>
    /// Evaluates whether authentication is ready for service use.
    /// </summary>
    /// <param name="hasSession">Whether a valid session is available.</param>
    /// <param name="isOnline">Whether the network is available.</param>
    /// <param name="state">The current availability state.</param>
    /// <param name="isEvaluating">Whether availability is currently being evaluated.</param>
    public static bool CanProceed(bool hasSession, bool isOnline, EventKind state, bool isEvaluating) {
        // All four must hold: a session, a network, the Ok state, and no evaluation running, so
        // any state but Ok blocks the service even with a session present.
        return hasSession && isOnline && state == EventKind.Ok && !isEvaluating;
    }

    /// <summary>
    /// Reports whether the result contains failure information.
    /// </summary>
    public static bool IsFailure(AvailabilityResult result) {
        // Depends only on Success; a message or HRESULT alone does not make a result a failure.
        return !result.Success;
    }
}
