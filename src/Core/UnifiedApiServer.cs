/*
 * Runs a small HTTP server on HttpListener that answers GET /api/v1 with a JSON status snapshot
 * and answers a probe path with an empty 204 reply. ApplyConfiguration reads the app settings and
 * builds listener prefixes for either a loopback or a LAN bind. It restarts the listener only when
 * that prefix set has changed, while Stop and Dispose tear it down. Every change to the shared
 * listener, token source, loop task and prefix key happens under one lock. Each started listener
 * gets its own background loop, which serves requests one at a time until its token is cancelled
 * or the listener is closed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Services;

namespace Core;

public sealed class UnifiedApiServer : IDisposable
{
    private const int MaxStrictProbeBindRetries = 1;
    private const string EasyBluetoothProbePath = "/__easybluetooth_probe";
    /// <summary>
    /// Shared client used only by the loopback probe, created with a 700 ms timespan. The probe
    /// blocks its caller, which holds _gate, while it waits.
    /// </summary>
    private static readonly HttpClient ProbeClient = HttpClientFactory.CreateHttpClient(TimeSpan.FromMilliseconds(700));

    /// <summary>
    /// Port on which a LAN bind was dropped in favour of loopback. While it matches the configured
    /// port, BuildPrefixes returns the loopback prefix even in LAN mode.
    /// </summary>
    private int? _verifiedLoopbackFallbackPort;

    // 在任何一起更新的字段上串行化 start/stop。
    private readonly object _gate = new();
    /// <summary>
    /// Compact camel-case JSON for every reply body, so Code, Message and Data are written as code,
    /// message and data.
    /// </summary>
    private readonly JsonSerializerOptions _responseJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
    private readonly UnifiedApiSnapshotBuilder _snapshotProvider;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// Prefixes joined with '|' for the running listener, compared case-insensitively to skip a
    /// needless restart. It is null while stopped.
    /// </summary>
    private string? _activePrefixesKey;

    public UnifiedApiServer(UnifiedApiSnapshotBuilder snapshotProvider)
    {
        _snapshotProvider = snapshotProvider;
    }

    /// <summary>
    /// Can be called after any settings change. When disabled it stops; when a listening listener
    /// already has the same prefix key it returns untouched; otherwise it stops and starts afresh.
    /// </summary>
    public void ApplyConfiguration()
    {
        lock (_gate)
        {
            var shouldRun = AppSettings.UnifiedApiEnabled;
            if (!shouldRun)
            {
                StopInternal();
                return;
            }

            var port = AppSettings.UnifiedApiPort;
            // A fallback remembered for a different port no longer applies, so LAN prefixes are
            // tried again on the new port.
            if (_verifiedLoopbackFallbackPort.HasValue && _verifiedLoopbackFallbackPort.Value != port)
            {
                _verifiedLoopbackFallbackPort = null;
            }

            var prefixes = BuildPrefixes(port);
            var key = string.Join("|", prefixes);
            if (_listener is { IsListening: true } &&
                string.Equals(key, _activePrefixesKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The old listener is stopped first so the new one can claim the same port.
            StopInternal();
            if (!StartInternal(prefixes, key))
            {
                // StartInternal can return false after it has already stored a listener that it
                // then closed on the fallback path. This second stop clears that stale state.
                StopInternal();
            }
        }
    }

    /// <summary>
    /// Starts listening on the given prefixes and records the listener, token source, loop task and
    /// key in the shared fields. It returns false when neither the requested bind nor the loopback
    /// fallback came up. Callers hold _gate.
    /// </summary>
    private bool StartInternal(string[] prefixes, string key)
    {
        if (TryStartInternal(prefixes, key, out var listener, out var cts, out var loopTask, out var error))
        {
            _listener = listener;
            _cts = cts;
            _loopTask = loopTask;
            _activePrefixesKey = key;
            Logger.Info($"Unified API started: {string.Join(", ", prefixes)}");

            // After a LAN bind succeeds, the loopback port is probed. Only a 503 JSON reply
            // carrying an EasyBluetooth Server header makes the LAN listener give way to a
            // loopback-only one.
            if (ContainsLanPrefix(prefixes) && TryVerifyLoopbackFallbackProbe())
            {
                // Remembering the port makes later ApplyConfiguration calls build the loopback
                // prefix directly instead of retrying the LAN bind.
                _verifiedLoopbackFallbackPort = AppSettings.UnifiedApiPort;
                Logger.Warn("Unified API standing up loopback fallback");

                // The LAN listener's loop is cancelled and the listener closed before rebinding,
                // since the loopback prefix uses the same port. Errors are swallowed so the rebind
                // is still attempted.
                try { cts?.Cancel(); } catch { }
                try
                {
                    listener?.Stop();
                    listener?.Close();
                }
                catch { }

                var fallbackPrefixes = new[]
                {
                    $"http://127.0.0.1:{AppSettings.UnifiedApiPort}/"
                };
                var fallbackKey = string.Join("|", fallbackPrefixes);
                if (TryStartInternal(fallbackPrefixes, fallbackKey, out var fbListener, out var fbCts, out var fbTask,
                    out var fbError))
                {
                    _listener = fbListener;
                    _cts = fbCts;
                    _loopTask = fbTask;
                    _activePrefixesKey = fallbackKey;
                    Logger.Info($"Unified API fell back to loopback bind: {string.Join(", ", fallbackPrefixes)}");
                    return true;
                }

                Logger.Warn($"Unified API loopback fallback has not come up yet: {fbError}");
                return false; // 让 Apply() 的调用方折叠陈旧的主监听
            }

            return true;
        }

        Logger.Warn($"Unified API has not come up yet: {error}");
        return false;
    }

    /// <summary>
    /// Creates, fills and starts one HttpListener plus its request loop without touching shared
    /// fields. If adding a prefix or starting throws, it returns false with the exception message
    /// and leaves all the out values null.
    /// </summary>
    private bool TryStartInternal(
        string[] prefixes,
        string key,
        out HttpListener? listener,
        out CancellationTokenSource? cts,
        out Task? loopTask,
        out string error)
    {
        listener = null;
        cts = null;
        loopTask = null;
        error = string.Empty;

        try
        {
            var httpListener = new HttpListener();
            foreach (var prefix in prefixes)
            {
                httpListener.Prefixes.Add(prefix);
            }

            httpListener.Start();
            var localCts = new CancellationTokenSource();
            var task = Task.Run(() => ListenLoopAsync(httpListener, localCts.Token));

            listener = httpListener;
            cts = localCts;
            loopTask = task;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool ContainsLanPrefix(string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (prefix.StartsWith("http://*:", StringComparison.OrdinalIgnoreCase) ||
                prefix.StartsWith("http://+:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryVerifyLoopbackFallbackProbe()
    {
        var fallbackPort = AppSettings.UnifiedApiPort;
        var probeUrl = $"http://127.0.0.1:{fallbackPort}{EasyBluetoothProbePath}";
        try
        {
            using var response = ProbeClient
                .GetAsync(probeUrl, HttpCompletionOption.ResponseHeadersRead)
                .GetAwaiter().GetResult();

            if (response.StatusCode != HttpStatusCode.ServiceUnavailable)
            {
                return false;
            }

            var serverHeader = response.Headers.Server?.ToString() ?? string.Empty;
            var contentType = response.Content.Headers.ContentType?.ToString() ?? string.Empty;
            return serverHeader.IndexOf("EasyBluetooth/", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Closing the listener ends a pending GetContextAsync with HttpListenerException or
    /// ObjectDisposedException, which ends the loop. Other accept errors are logged and the loop
    /// retries unless the token is cancelled. The token is checked only between requests.
    /// </summary>
    private async Task ListenLoopAsync(HttpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext? context = null;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unified API listener loop error: {ex.Message}");
                if (token.IsCancellationRequested)
                {
                    break;
                }
                continue;
            }

            try
            {
                await HandleRequestAsync(context);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unified API request failed: {ex.Message}");
                // If the handler had already started writing the body, this second write may
                // itself throw. That error is logged and the loop keeps running.
                try
                {
                    await WriteAsync(context.Response, HttpStatusCode.InternalServerError, HttpStatusCode.InternalServerError, "internal_error");
                }
                catch (Exception writeEx)
                {
                    Logger.Warn($"Unified API error response failed: {writeEx.Message}");
                }
            }
            finally
            {
                // The response is closed in finally whatever the handler did, so the client
                // receives the reply even after an error.
                try
                {
                    context.Response.OutputStream.Close();
                    context.Response.Close();
                }
                catch
                {
                    // 忽略关闭错误。
                }
            }
        }
    }

    /// <summary>
    /// The order of checks matters: CORS headers go on every reply, and an OPTIONS preflight gets
    /// 204 before any method or path check. Then come method, path, the loopback restriction, the
    /// probe and the token, so the probe path answers without a token but still obeys the loopback
    /// check.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        ApplyCorsHeaders(response);

        // Preflight - no body, no auth, just CORS.
        if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = (int)HttpStatusCode.NoContent;
            return;
        }

        // GET-only endpoints.
        if (!string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            await WriteAsync(response, HttpStatusCode.MethodNotAllowed,
                HttpStatusCode.MethodNotAllowed, "method_not_allowed");
            return;
        }

        // Only the absolute path is compared, so /api/v1?x=1 still matches. A trailing slash, as
        // in /api/v1/, gets 404.
        var path = request.Url?.AbsolutePath;
        var isProbePath = string.Equals(path, EasyBluetoothProbePath, StringComparison.OrdinalIgnoreCase);
        var isApiPath = string.Equals(path, "/api/v1", StringComparison.OrdinalIgnoreCase);
        if (!isProbePath && !isApiPath)
        {
            await WriteAsync(response, HttpStatusCode.NotFound,
                HttpStatusCode.NotFound, "not_found");
            return;
        }

        var isLoopbackBind = string.Equals(
            AppSettings.UnifiedApiBindMode,
            "localhost",
            StringComparison.OrdinalIgnoreCase);
        // Only the loopback bind refuses other machines; the LAN bind serves them. The check is
        // skipped when RemoteEndPoint or its address is null.
        if (isLoopbackBind && request.RemoteEndPoint?.Address is { } clientIp &&
            !IPAddress.IsLoopback(clientIp))
        {
            await WriteAsync(response, HttpStatusCode.Forbidden,
                HttpStatusCode.Forbidden, "forbidden");
            return;
        }

        if (isProbePath)
        {
            response.StatusCode = (int)HttpStatusCode.NoContent;
            return;
        }

        if (AppSettings.UnifiedApiAuthEnabled)
        {
            // Both the configured token and the header are trimmed, then compared exactly and
            // case-sensitively with no scheme parsing. A header of 'Bearer abc' therefore matches
            // only a configured token of 'Bearer abc'.
            var expected = (AppSettings.UnifiedApiToken ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(expected))
            {
                // Auth turned on with an empty or blank token yields 503 instead of letting
                // requests through.
                await WriteAsync(response, HttpStatusCode.ServiceUnavailable,
                    HttpStatusCode.ServiceUnavailable, "auth_token_not_configured");
                return;
            }

            var provided = (request.Headers["Authorization"] ?? string.Empty).Trim();
            if (!string.Equals(expected, provided, StringComparison.Ordinal))
            {
                await WriteAsync(response, HttpStatusCode.Unauthorized,
                    HttpStatusCode.Unauthorized, "unauthorized");
                return;
            }
        }

        // The snapshot becomes the data field of a 200 envelope whose message is OK.
        var data = _snapshotProvider.BuildStatusPayload(1);
        await WriteAsync(response, HttpStatusCode.OK, HttpStatusCode.OK, "OK", data);
    }

    /// <summary>
    /// Any origin may read replies, and browsers may cache the preflight result for 600 seconds.
    /// </summary>
    private static void ApplyCorsHeaders(HttpListenerResponse response)
    {
        response.Headers["Access-Control-Allow-Origin"] = "*";
        response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type";
        response.Headers["Access-Control-Max-Age"] = "600";
    }

    /// <summary>
    /// Writes one JSON envelope. statusCode sets the HTTP status and payloadCode the body's code
    /// field, and every caller passes the same value for both. Content length is taken from the
    /// UTF-8 byte count, not the string length, and is set before the body is written.
    /// </summary>
    private async Task WriteAsync(
        HttpListenerResponse response,
        HttpStatusCode statusCode,
        HttpStatusCode payloadCode,
        string message,
        object? data = null)
    {
        response.StatusCode = (int)statusCode;
        response.ContentType = "application/json; charset=utf-8";

        var payload = new ErrorResponse
        {
            Code = (int)payloadCode,
            Message = message,
            Data = data
        };

        var json = JsonSerializer.Serialize(payload, _responseJsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    private string[] BuildPrefixes(int port)
    {
        var isLoopbackMode = string.Equals(AppSettings.UnifiedApiBindMode, "localhost", StringComparison.OrdinalIgnoreCase);
        if (isLoopbackMode)
        {
            return new[] { $"http://127.0.0.1:{port}/" };
        }

        if (_verifiedLoopbackFallbackPort.HasValue && _verifiedLoopbackFallbackPort.Value == port)
        {
            return new[]
            {
                $"http://127.0.0.1:{port}/"
            };
        }

        return new[] { $"http://*:{port}/", $"http://+:{port}/" };
    }

    /// <summary>
    /// Cancels the loop token, stops and closes the listener, disposes the token source, and nulls
    /// every shared field. Each step swallows its own errors so the later steps still run. It does
    /// not wait for the loop task, and the caller must hold _gate.
    /// </summary>
    private void StopInternal()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch
        {
        }

        _listener = null;
        _activePrefixesKey = null;

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        _cts = null;
        _loopTask = null;
    }

    /// <summary>
    /// Envelope for every JSON reply, successful ones included.
    /// </summary>
    private sealed class ErrorResponse
    {
        public int Code { get; init; }
        public string Message { get; init; } = string.Empty;
        public object? Data { get; init; }
    }

    public void Dispose()
    {
        Stop();
    }
}
