namespace App.Aula.HidTransport;

/// <summary>
/// Fixed identifiers of the Betop plugin; the provider id is the plugin's manifest Id, so it must
/// not change between versions (settings are stored under it).
/// </summary>
internal static class BetopGuidTable
{
    public static readonly System.Guid AsuraKeyboardProviderId = new("6f2c3b1e-8a4d-4c57-9b2e-0d5a7e13c9f4");
}
