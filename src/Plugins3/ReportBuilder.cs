namespace Plugins3;

/// <summary>
/// The Lenovo receiver's feature reports: the query (command 0x030C, type 0x03 and sub 0x0C, as the
/// provider logs it) and the reply header it checks. The tree holds neither the query's layout nor
/// the header bytes, so building the query throws; the provider logs that per interface and reads
/// no battery, and the header is empty because no reply is ever asked for.
/// </summary>
internal static class ReportBuilder
{
    /// <summary>Interfaces with feature reports shorter than this are skipped by the provider.</summary>
    internal const int FeatureReportLength = 33;

    internal static byte[] ResponseHeaderPrefix { get; } = [];

    internal static byte[] ResponseHeaderSuffix { get; } = [];

    internal static byte[] CreateQueryReport()
        => throw new NotSupportedException("Lenovo 0x030C query layout is not known");

    internal static byte[] CreateEmptyReport() => new byte[FeatureReportLength];
}
