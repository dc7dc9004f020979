/*
 * Tries device probes under a shared time budget. Each probe sends one request and then polls for
 * a nine-byte response until it parses to an identity other than None. Probe factories are tried
 * in order, but the loop moves on only when a probe throws before its request is sent; once a
 * request goes out, that probe alone decides the result. Cancellation and ThrowIfStopped end the
 * run with an exception, while other errors are traced.
 */
namespace BatteryProtocol;

/// <summary>Runs probes in turn until one identifies the device or the time budget is spent.</summary>
internal static class ProbeRunner
{
    internal static async System.Threading.Tasks.Task<DeviceProbing> RunProbesAsync(
        System.Collections.Generic.IEnumerable<System.Func<IProbe>> probes,
        System.Threading.CancellationToken token,
        System.Action<string> trace = null,
        int budgetMs = 3000,
        System.Action<byte[]> acceptedReport = null)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        foreach (System.Func<IProbe> factory in probes)
        {
            ThrowIfStopped(token);
            if (stopwatch.ElapsedMilliseconds >= budgetMs)
            {
                break;
            }

            // Set once SetFeatureReport returns; an exception after that point ends the run
            // instead of trying the next factory.
            bool sent = false;
            try
            {
                using IProbe probe = factory();
                ThrowIfStopped(token);
                // Rechecked after construction, since factory() may itself use up the budget.
                if (stopwatch.ElapsedMilliseconds >= budgetMs)
                {
                    return DeviceProbing.None;
                }

                byte[] request = ProbeProtocol.CreateRequest();
                trace?.Invoke(
                    $"{Localization.StringTable.ProbeSendTrace()}{request.Length}{Localization.StringTable.HexSeparator()}{System.Convert.ToHexString(request)}");
                probe.SetFeatureReport(request);
                sent = true;

                do
                {
                    token.ThrowIfCancellationRequested();
                    if (stopwatch.ElapsedMilliseconds >= budgetMs)
                    {
                        return DeviceProbing.None;
                    }

                    // A fresh buffer for each poll, with its first byte set to 9 before every
                    // read.
                    byte[] response = new byte[9];
                    response[0] = 9;
                    int read = probe.GetFeatureReport(response);
                    // A short read counts as None and is not parsed.
                    DeviceProbing result = read == response.Length
                        ? (DeviceProbing)(int)ProbeProtocol.ParseResponse(response)
                        : DeviceProbing.None;
                    trace?.Invoke(
                        $"{Localization.StringTable.ProbeReadTrace()}{read}{Localization.StringTable.HexSeparator()}{System.Convert.ToHexString(response)}{Localization.StringTable.ResultSeparator()}{result}");

                    // A result is accepted only if the budget is still unspent after the read, and
                    // acceptedReport receives a copy of the response.
                    if (result != DeviceProbing.None && stopwatch.ElapsedMilliseconds < budgetMs)
                    {
                        acceptedReport?.Invoke((byte[])response.Clone());
                        return result;
                    }

                    if (stopwatch.ElapsedMilliseconds >= budgetMs)
                    {
                        break;
                    }

                    // Waits up to 50 ms but never past the budget: with budgetMs 3000 and 2980 ms
                    // elapsed, it waits 20 ms.
                    await System.Threading.Tasks.Task.Delay(
                        (int)System.Math.Clamp(budgetMs - stopwatch.ElapsedMilliseconds, 0L, 50L),
                        token).ConfigureAwait(false);
                    ThrowIfStopped(token);
                }
                while (stopwatch.ElapsedMilliseconds < budgetMs);

                return DeviceProbing.None;
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation propagates instead of being traced as a probe error.
                throw;
            }
            catch (System.Exception ex)
            {
                trace?.Invoke(
                    $"{Localization.StringTable.ProbeErrorTrace()}{ex.HResult.ToString(Localization.StringTable.StringAt653())}{Localization.StringTable.MessageSeparator()}{ex.Message}");
                // A failure before the request was sent falls through to the next factory.
                if (sent)
                {
                    return DeviceProbing.None;
                }
            }
        }

        return DeviceProbing.None;
    }

    internal static void ThrowIfStopped(System.Threading.CancellationToken token)
    {
        // Checks both the token and Core.PauseGate, so every stop point in the run honours both.
        token.ThrowIfCancellationRequested();
        Core.PauseGate.ThrowIfDisallowed();
    }
}
