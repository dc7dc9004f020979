/*
 * Sends one query and waits for a matching response, using a linked token that also expires after
 * the timeout. A read is started before beforeRequest runs, so a read is already pending when the
 * request goes out. Non-matching responses start another read until one parses or time runs out.
 */
using Core;

namespace Protocol;

/// <summary>
/// EVOWORKS 设备的异步 D001 查询：等待响应，直到解析出合法读数、超时或被取消。
/// </summary>
internal static class ReportReader
{
    /// <param name="cancellationToken">由调用者持有的每次确认取消凭证。</param>
    public static async Task<BatteryReading3?> ReadReportAsync(
        byte[] expectedPayload,
        Func<CancellationToken, Task<byte[]>> requestPayload,
        Action<byte[]> beforeRequest,
        Action ready,
        Action<byte[], bool> afterVerify,
        CancellationToken cancellationToken,
        int timeoutMilliseconds = 3000)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ready();
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestCancellation.CancelAfter(timeoutMilliseconds);
        Task<byte[]>? requestTask = null;
        try
        {
            requestTask = requestPayload(requestCancellation.Token);
            requestCancellation.Token.ThrowIfCancellationRequested();
            ready();
            beforeRequest(expectedPayload);

            while (true)
            {
                requestCancellation.Token.ThrowIfCancellationRequested();
                // The caller's own token is checked after each response, so outside cancellation
                // wins over a result that arrived at the same moment.
                var response = await requestTask.WaitAsync(requestCancellation.Token).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                var valid = KnownDevices.TryParseReading(response, expectedPayload, out var snapshot);
                afterVerify(response, valid);
                if (valid)
                {
                    return snapshot;
                }

                // Rejected responses go to afterVerify and are replaced by a new read on the same
                // timed token. The timeout therefore bounds the whole exchange, not each read.
                requestTask = requestPayload(requestCancellation.Token);
            }
        }
        catch (PauseBlockedException)
        {
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                 requestCancellation.IsCancellationRequested)
        {
            // Null is returned only when the linked source has been cancelled and the caller's
            // token has not, which is the timeout case; cancellation by the caller propagates.
            return null;
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Cancel and observe the pending read so a late fault cannot
            // surface as an unobserved exception.
            requestCancellation.Cancel();
            if (requestTask is not null)
            {
                _ = requestTask.ContinueWith(
                    static task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }
}
