using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Localization2;

/// <summary>
/// Each session is bound to one battery channel, exposed through Channel.
/// </summary>
public interface IDeviceSession
{
    BatteryState Channel { get; }
    /// <summary>
    /// Failure is reported in the returned tuple, with Message carrying the reason.
    /// </summary>
    Task<(bool Success, string Message)> PollStatusAsync(ReportKind kind, CancellationToken cancellationToken);
}
