/*
 * Runs a fixed command sequence over a frame transport and collects a response code plus optional
 * battery data. On the extended path it first sends a short probe (208); it then sends command 16,
 * sends command 18 when no usable code is known yet, and finishes with command 48. One receive
 * task is shared across commands, and one linked timeout bounds every wait. On a timeout or a bad
 * frame it returns whatever code was already read. Cleanup observes any leftover receive and sends
 * command 17 if command 16 went out.
 */
using Core;

namespace DeviceProtocol;

internal static class FrameExchange
{
    public static async Task<ExchangeResult?> ExchangeAsync(bool extended, Func<CancellationToken, Task<byte[]>> receiveAsync, Action<byte[]> onPacket,
        Action onStep, CancellationToken outerToken, int timeoutMs = 3000, Action<byte[]>? rejected = null) {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
        // Caps the whole exchange at timeoutMs, and outer cancellation still flows through this
        // token.
        linkedCts.CancelAfter(timeoutMs);

        var sawReset = false;
        ushort? responseCode = null;
        Task<byte[]>? pendingReceive = null;

        // Yields null until some response code has been read, so an early failure returns null.
        ExchangeResult? BuildResult() => responseCode is null ? null : new ExchangeResult((ResultCode) responseCode.Value, null, 0);

        async Task<byte[]> SendCommandAsync(byte command, int variant = 0, int? timeout = null) {
            using var commandCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
            if (timeout is not null) commandCts.CancelAfter(timeout.Value);

            commandCts.Token.ThrowIfCancellationRequested();

            onStep();
            byte[] request = ExchangeFrames.BuildRequest(extended, command, variant);

            // A faulted receive is dropped and restarted, but a still-running one is reused so a
            // frame already in flight is not lost.
            if (pendingReceive is { IsFaulted: true }) pendingReceive = null;
            pendingReceive ??= receiveAsync(linkedCts.Token);
            onStep();

            commandCts.Token.ThrowIfCancellationRequested();

            if (command == 16) sawReset = true;

            onPacket(request);

            while (true)
            {
                byte[] response = await pendingReceive.WaitAsync(commandCts.Token).ConfigureAwait(false);
                pendingReceive = null;

                outerToken.ThrowIfCancellationRequested();
                linkedCts.Token.ThrowIfCancellationRequested();

                // A reply counts only if it has the request's length, starts 0, 0xAA, echoes the
                // command, then two zero bytes and the variant. Anything else goes to rejected,
                // and the loop waits for the next frame.
                if (response.Length == request.Length && response[0] is 0 && response[1] is 0xAA && response[2] == command &&
                    response[3] == 0x00 && response[4] == 0x00 && response[5] == variant)
                {
                    // Byte 8 must be 0x55 except on probe 208. A bad value ends the whole exchange
                    // through the mismatch catch below.
                    if (command is not 208 && response[8] != 0x55)
                    {
                        rejected?.Invoke(response);
                        throw new FrameMismatchException();
                    }

                    return response;
                }

                rejected?.Invoke(response);
                commandCts.Token.ThrowIfCancellationRequested();
                pendingReceive = receiveAsync(linkedCts.Token);
            }
        }

        try
        {
            if (extended)
            {
                byte[]? probe = null;

                try
                {
                    // The probe waits at most 500 ms (timeoutMs 200 gives 200). Only its own
                    // timeout is swallowed, and the sequence continues with command 16.
                    probe = await SendCommandAsync(208, timeout: Math.Min(500, timeoutMs)).ConfigureAwait(false);
                }
                catch (PauseBlockedException)
                {
                    throw;
                }
                catch (OperationCanceledException) when (!outerToken.IsCancellationRequested && !linkedCts.IsCancellationRequested)
                {
                }
                catch (TimeoutException)
                {
                }

                if (probe is not null)
                {
                    responseCode = ExchangeFrames.ReadResponseCode(probe, 10, 12);

                    // When probe byte 14 is not 4, the exchange ends here and returns a result
                    // only for code 12518.
                    if (probe[14] is not 0x04)
                    {
                        return responseCode == 12518 ? BuildResult() : null;
                    }

                    if (responseCode == 0) return BuildResult();
                }
            }

            byte[] status = await SendCommandAsync(16).ConfigureAwait(false);

            // The status reply supplies the code only when the probe gave none.
            if (extended && responseCode is null) responseCode = ExchangeFrames.ReadResponseCode(status, 10, 12);

            if (responseCode == 0) return BuildResult();

            if (!extended || responseCode is null)
            {
                // Variant 24 is used on the extended path and 56 otherwise. Here the code is read
                // from offsets 11 and 13 instead of 10 and 12.
                byte[] info = await SendCommandAsync(18, extended ? 24 : 56).ConfigureAwait(false);
                responseCode = ExchangeFrames.ReadResponseCode(info, 11, 13);

                if (responseCode != 12518) return BuildResult();
            }

            byte[] battery = await SendCommandAsync(48, 24).ConfigureAwait(false);
            // A level above 100 is reported as rejected and returned as null, while byte 10 is
            // still passed through.
            if (battery[9] is > 100) rejected?.Invoke(battery);

            return new ExchangeResult((ResultCode) responseCode.Value, battery[9] is > 100 ? null : battery[9], battery[10]);
        }
        catch (PauseBlockedException)
        {
            throw;
        }
        catch (OperationCanceledException) when (!outerToken.IsCancellationRequested && linkedCts.IsCancellationRequested)
        {
            // The overall timeout returns the partial result, but outer cancellation propagates.
            return BuildResult();
        }
        catch (TimeoutException)
        {
            return BuildResult();
        }
        catch (FrameMismatchException)
        {
            return BuildResult();
        }
        finally
        {
            linkedCts.Cancel();
            // Reads the exception of any abandoned receive so it never goes unobserved.
            pendingReceive?.ContinueWith(static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            if (sawReset)
            {
                // Send errors for command 17 are swallowed so cleanup cannot replace the result or
                // the exception already being returned.
                try { onPacket(ExchangeFrames.BuildRequest(extended, 17, 0)); }
                catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Raised only by SendCommandAsync on a bad byte 8 and always caught above.
    /// </summary>
    private sealed class FrameMismatchException() : InvalidOperationException();
}
