namespace Localization2;

/// <summary>
/// Represents the outcome of an availability check.
/// </summary>
/// <param name="Success">Indicates whether the operation succeeded.</param>
/// <param name="Availability">Describes the availability state.</param>
/// <param name="ErrorMessage">Describes the failure reason when the operation does not succeed.</param>
/// <param name="HResult">Carries the underlying HRESULT when the failure is tied to a COM or Win32 exception.</param>
public readonly record struct AvailabilityResult(bool Success, EventKind Availability, string ErrorMessage = null, int? HResult = null) {
    /// <summary>
    /// The availability state and, when there is one, the HRESULT, for the diagnostics shown to the user.
    /// </summary>
    public string DiagnosticInfo => HResult is int hResult ? $"{Availability} (0x{hResult:X8})" : Availability.ToString();

    /// <summary>
    /// Returns a successful result.
    /// </summary>
    public static AvailabilityResult Ok() {
        // Ok always pairs success with EventKind.Ok and leaves the message and HRESULT null.
        return new AvailabilityResult(Success: true, EventKind.Ok);
    }

    /// <summary>
    /// Returns a failed result with an explicit availability state.
    /// </summary>
    /// <param name="kind">The availability state to report.</param>
    /// <param name="errorMessage">The optional failure reason.</param>
    /// <param name="hResult">The optional HRESULT associated with the failure.</param>
    public static AvailabilityResult Fail(EventKind kind, string errorMessage = null, int? hResult = null) {
        // The caller chooses the state, so a failure can report any EventKind, including Ok.
        return new AvailabilityResult(Success: false, kind, errorMessage, hResult);
    }
}
