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
    /// Failure is reported in the returned tuple, with ErrorMsg carrying the reason.
    /// </summary>
    Task<(bool IsSuccess, string ErrorMsg)> PollStatusAsync(ReportKind kind, CancellationToken cancellationToken);
}
