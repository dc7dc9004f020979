namespace App.Battery.Protocol;

/// <summary>
/// Gate a scan passes before each step: it blocks while HID access is withheld, and the token
/// ends the wait. Access is open unless withheld.
/// </summary>
internal static class HidAccessGate
{
    private static readonly ManualResetEventSlim Access = new(initialState: true);

    public static void WaitForAccess(CancellationToken cancellationToken) => Access.Wait(cancellationToken);
}
