/*
 * Lists protocol enums: battery protocol choice, result codes, probe stages, report side and the
 * steps of one write, wait and read exchange.
 */
namespace DeviceProtocol
{
    internal enum BatteryProtocol2
    {
        Primary = 0,
        Secondary = 1,
    }
    internal enum ResultCode
    {
        Success = 0,
        Failed = 1,
        /// <summary>
        /// Only Success, Failed and DeviceBusy are named; any other int cast to ResultCode has no
        /// name.
        /// </summary>
        DeviceBusy = 12518,
    }
    internal enum ProbeStage
    {
        Idle = 0,
        Handshake = 1,
        Query = 2,
        Done = 3,
    }
    internal enum ReportSide
    {
        Input = 0,
        Output = 1,
    }
    internal enum ExchangeStep
    {
        Idle = 0,
        Opening = 1,
        Writing = 2,
        Waiting = 3,
        Reading = 4,
        Parsing = 5,
        Retrying = 6,
        Sleeping = 7,
        Waking = 8,
        Closing = 9,
        Completed = 10,
        Failed = 11,
    }
}
