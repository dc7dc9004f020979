/*
 * Serves a one-line JSON request/response protocol over local named pipes and returns the current
 * device status payload to a widget client. Start creates a generation: one accept loop per pipe
 * name plus a health monitor, all sharing one cancellation token, with the generation fields
 * guarded by listenerGate. Each accepted connection goes to its own handler, which reads one
 * bounded line, checks the type and schema version, and writes one JSON line with code 400, 503 or
 * 200. Every 30 seconds the health monitor checks the generation; when an accept loop has ended or
 * the last client is too old, it swaps in a new generation under the lock and lets the old one
 * wind down in the background. Pipe access goes to the current user and to whichever AppContainer
 * SIDs can be resolved from the registry or derived from the container name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Microsoft.Win32;

namespace Core
{
    /// <summary>
    /// Exposes the current device snapshot through a local named pipe for the Xbox Game Bar widget sidecar.
    /// </summary>
    public sealed class GameBarPipeHost : IDisposable
    {
        private const string PipeBaseName = "EasyBluetooth.GameBarWidget.v1";
        /// <summary>
        /// Must match the request's type field exactly (ordinal, case-sensitive), or the client
        /// gets a 400 response.
        /// </summary>
        private const string RequestType = "easybluetooth.gamebar_widget_state.request";
        /// <summary>
        /// Always the first pipe name served; BuildPipeNames adds per-session, per-SID variants
        /// after it.
        /// </summary>
        public const string LocalPipeName = @"LOCAL\EasyBluetooth.GameBarWidget.v1";
        /// <summary>
        /// Pause after a failed pipe creation or accept before the loop tries again, so a
        /// persistent error is retried every 2 seconds instead of spinning.
        /// </summary>
        private static readonly TimeSpan ListenerFailureRetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How often MonitorListenerHealthAsync wakes to check the current generation.
        /// </summary>
        private static readonly TimeSpan ListenerHealthCheckInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Minimum spacing between health-restored log lines; with 30-second checks this is at most
        /// one report every fourth check, e.g. reports at 30s and 150s after start.
        /// </summary>
        private static readonly TimeSpan ListenerHealthReportInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Once a client has connected, a generation whose last connection is at least this old is
        /// restarted by the health check; with 30-second checks the restart comes 180 to 210
        /// seconds after the last connection.
        /// </summary>
        private static readonly TimeSpan ListenerIdleRestartInterval = TimeSpan.FromMinutes(3);
        /// <summary>
        /// StopListenerStateAsync waits this long for an old generation's tasks before giving up
        /// and disposing its token source anyway.
        /// </summary>
        private static readonly TimeSpan ListenerShutdownTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Requests must carry exactly this schemaVersion; any other value is rejected, including a
        /// missing field, which deserializes as 0.
        /// </summary>
        private const int ApiSchemaVersion = 1;
        /// <summary>
        /// Cap on one request line after carriage returns are dropped; ReadLimitedLineAsync throws
        /// once the line grows past it.
        /// </summary>
        private const int MaxRequestLineCharacters = 4096;

        /// <summary>
        /// AppContainer names that get pipe access and their own pipe names; each is resolved to a
        /// SID again on every pipe creation and every generation start.
        /// </summary>
        private static readonly string[] AppContainerIdentityNames =
        {
            @"Microsoft.Xbox.GameBar.App_8wekyb3d8bbwe",
        };

        /// <summary>
        /// Native lookup used when the registry has no matching profile; it returns an HRESULT, 0
        /// on success, and hands back a native SID buffer through the out pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int DeriveAppContainerSidFromAppContainerName(string appContainerName, out IntPtr sidString);

        /// <summary>
        /// Releases the native SID buffer returned by the call above.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Guards listenerCancellation, listeners, healthMonitorTask and generation, so Start, Stop
        /// and the health monitor never swap generations at the same time.
        /// </summary>
        private readonly object listenerGate = new();
        /// <summary>
        /// Supplies the status payload written in each 200 response.
        /// </summary>
        private readonly UnifiedApiSnapshotBuilder snapshotProvider;
        /// <summary>
        /// Shared by request parsing and response writing: camelCase maps the JSON keys type and
        /// schemaVersion onto HandshakeRequest, and unindented output keeps each response on the
        /// single line the protocol relies on.
        /// </summary>
        private readonly JsonSerializerOptions jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        /// <summary>
        /// Null when stopped; a non-null value is how Start and the monitor know a generation is
        /// live.
        /// </summary>
        private CancellationTokenSource? listenerCancellation;
        private PipeListener[]? listeners;
        private Task? healthMonitorTask;
        /// <summary>
        /// Incremented for each new generation; accept loops, handlers and the monitor carry their
        /// own number, so logs and the monitor's staleness check can tell generations apart.
        /// </summary>
        private int generation;
        /// <summary>
        /// Never reset, so request ids keep rising across restarts.
        /// </summary>
        private long nextRequestId;
        /// <summary>
        /// These tick fields are written by accept loops outside the lock, so every access goes
        /// through Interlocked; zero means not yet set for the current generation.
        /// </summary>
        private long listenerStartedTicks;
        private long lastClientConnectedTicks;
        private long lastRequestId;
        private long lastHealthReportTicks;

        public GameBarPipeHost(UnifiedApiSnapshotBuilder snapshotProvider)
        {
            // No listener starts here; Start must be called.
            this.snapshotProvider = snapshotProvider;
        }

        /// <summary>
        /// Starts a generation, or does nothing if a healthy one is already running; an unhealthy
        /// one is replaced. The old generation is captured and cancelled inside the lock but waited
        /// on outside it, so callers never block on old tasks.
        /// </summary>
        public void Start()
        {
            CancellationTokenSource? previousCancellation = null;
            PipeListener[]? previousListeners = null;
            Task? previousMonitorTask = null;
            int previousGeneration = 0;
            string[] pipeNames;
            int currentGeneration;

            lock (listenerGate)
            {
                if (listenerCancellation != null)
                {
                    if (!HasListenerProblemLocked(listeners, DateTime.UtcNow.Ticks, out string problemReason))
                    {
                        Logger.Info("Game Bar widget API listener already running.");
                        return;
                    }

                    Logger.Warning("Game Bar widget API listener unhealthy, restarting. Reason=" + problemReason);
                    CaptureAndClearListenerStateLocked(
                        out previousCancellation,
                        out previousListeners,
                        out previousMonitorTask,
                        out previousGeneration);
                    // Cancelling before the new generation starts makes the old accept loops and
                    // monitor stop; waiting for them happens later.
                    CancelListenerTokenSource(previousCancellation);
                }

                (pipeNames, currentGeneration) = StartListenerGenerationLocked();
            }

            // Runs after the lock is released, and only schedules a background wait, so Start
            // returns at once; all-null arguments make it a no-op on a first start.
            StopListenerState(
                previousCancellation,
                previousListeners,
                previousMonitorTask,
                previousGeneration);

            var sessionId = Process.GetCurrentProcess().SessionId;
            Logger.Info(
                $"Game Bar widget API listener started. Generation={currentGeneration}, Session={sessionId}, " +
                $"Pipes={string.Join(';', pipeNames)}");
        }

        /// <summary>
        /// Detaches the current generation under the lock and cancels it; the wait for its tasks
        /// runs in the background, so Stop returns before the pipes are fully closed. A second call
        /// is harmless because the second capture is all null.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource? previousCancellation;
            PipeListener[]? previousListeners;
            Task? previousMonitorTask;
            int previousGeneration;

            lock (listenerGate)
            {
                CaptureAndClearListenerStateLocked(
                    out previousCancellation,
                    out previousListeners,
                    out previousMonitorTask,
                    out previousGeneration);
            }

            // Null here means nothing was running, so nothing is logged.
            if (previousCancellation != null)
            {
                Logger.Info($"Game Bar widget API listener stopping. Generation={previousGeneration}");
            }

            CancelListenerTokenSource(previousCancellation);
            StopListenerState(
                previousCancellation,
                previousListeners,
                previousMonitorTask,
                previousGeneration);
        }

        /// <summary>
        /// Same as Stop; a later Start still works because Stop leaves no state behind.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Caller must hold listenerGate. Creates a fresh token source shared by one accept loop
        /// per pipe name and one health monitor, and resets the per-generation tick fields so idle
        /// and report timing start from zero.
        /// </summary>
        private (string[] PipeNames, int Generation) StartListenerGenerationLocked()
        {
            var cancellation = new CancellationTokenSource();
            string[] pipeNames = BuildPipeNames();
            // unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
            // throwing under checked arithmetic.
            int currentGeneration = unchecked(generation + 1);

            generation = currentGeneration;
            listenerCancellation = cancellation;
            Interlocked.Exchange(ref listenerStartedTicks, DateTime.UtcNow.Ticks);
            // Resetting to 0 keeps the idle-restart rule off until a client connects to this
            // generation.
            Interlocked.Exchange(ref lastClientConnectedTicks, 0);
            Interlocked.Exchange(ref lastRequestId, 0);
            Interlocked.Exchange(ref lastHealthReportTicks, 0);
            // Each lambda captures this generation's number and token, which are never reassigned,
            // so later restarts do not change what running loops see.
            listeners = pipeNames
                .Select(pipeName => new PipeListener(pipeName, Task.Run(() => RunAsync(pipeName, currentGeneration, cancellation.Token))))
                .ToArray();
            healthMonitorTask = Task.Run(() => MonitorListenerHealthAsync(currentGeneration, cancellation.Token));

            return (pipeNames, currentGeneration);
        }

        /// <summary>
        /// Caller must hold listenerGate. Hands the current generation's objects to the caller and
        /// nulls the fields, so only the caller cancels and waits on them; generation is copied but
        /// left unchanged, so the next start still increments from it.
        /// </summary>
        private void CaptureAndClearListenerStateLocked(
            out CancellationTokenSource? cancellation,
            out PipeListener[]? listeners,
            out Task? monitorTask,
            out int generation)
        {
            cancellation = listenerCancellation;
            listeners = this.listeners;
            monitorTask = healthMonitorTask;
            generation = this.generation;

            listenerCancellation = null;
            this.listeners = null;
            healthMonitorTask = null;
        }

        /// <summary>
        /// Runs once per generation. On each 30-second tick it re-checks under the lock and exits
        /// if its generation is no longer current; otherwise it either produces a rate-limited
        /// health line or replaces the whole generation, itself included.
        /// </summary>
        private async Task MonitorListenerHealthAsync(int listenerGeneration, CancellationToken ct)
        {
            Logger.Info($"Game Bar widget API listener health monitor started. Generation={listenerGeneration}");

            try
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        await Task.Delay(ListenerHealthCheckInterval, ct).ConfigureAwait(false);

                        CancellationTokenSource? previousCancellation = null;
                        PipeListener[]? previousListeners = null;
                        Task? previousMonitorTask = null;
                        int previousGeneration = 0;
                        string[]? pipeNames = null;
                        int restartedGeneration = 0;
                        string? problemReason = null;
                        string? healthReport = null;
                        bool restarted = false;

                        lock (listenerGate)
                        {
                            // A stopped host, a newer generation or cancellation all end this
                            // monitor; a newer generation has its own.
                            if (listenerCancellation == null || listenerGeneration != generation || ct.IsCancellationRequested)
                            {
                                return;
                            }

                            long nowTicks = DateTime.UtcNow.Ticks;
                            if (!HasListenerProblemLocked(listeners, nowTicks, out string reason))
                            {
                                healthReport = ShouldReportHealthyRecoveryLocked(nowTicks);
                            }
                            else
                            {
                                // The captured monitor task is this one; cancelling its token
                                // makes the while loop end at its next check, and the generation
                                // started below brings its own monitor.
                                problemReason = reason;
                                CaptureAndClearListenerStateLocked(
                                    out previousCancellation,
                                    out previousListeners,
                                    out previousMonitorTask,
                                    out previousGeneration);
                                CancelListenerTokenSource(previousCancellation);
                                (pipeNames, restartedGeneration) = StartListenerGenerationLocked();
                                restarted = true;
                            }
                        }

                        // Logging and stopping happen after the lock is released, so slow logging
                        // or waiting never holds up Start or Stop.
                        if (!string.IsNullOrEmpty(healthReport))
                        {
                            Logger.Info(healthReport);
                        }

                        if (restarted)
                        {
                            Logger.Warning($"Game Bar widget API listener health check failed. Generation={previousGeneration}, NewGeneration={restartedGeneration}, Reason={problemReason}");
                            Logger.Info($"Game Bar widget API listener restarted. Generation={restartedGeneration}, Session={Process.GetCurrentProcess().SessionId}, Pipes={string.Join(';', pipeNames ?? Array.Empty<string>())}");
                            // The background wait includes this monitor's own task, which
                            // completes once this method returns after seeing its cancelled token.
                            StopListenerState(previousCancellation, previousListeners, previousMonitorTask, previousGeneration);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Any other failure ends this monitor without restarting anything; the accept
                    // loops keep running, and the next Start call re-checks listener health.
                    Logger.Warning($"Game Bar widget API listener health monitor failed. Generation={listenerGeneration}, Error={exception.GetType().Name}, HResult={exception.HResult:X8}, Message={exception.Message}");
                }
            }
            finally
            {
                Logger.Info($"Game Bar widget API listener health monitor stopped. Generation={listenerGeneration}, Cancellation={ct.IsCancellationRequested}");
            }
        }

        /// <summary>
        /// Accept loop for one pipe name: it creates a server instance, waits for a client, hands
        /// the connected stream to HandleClientAsync and then creates the next instance. Errors
        /// inside the loop are logged and retried, so in normal operation the task ends only after
        /// cancellation; HasListenerProblemLocked treats any completed task as a failure.
        /// </summary>
        private async Task RunAsync(string pipeName, int listenerGeneration, CancellationToken ct)
        {
            Logger.Info($"Game Bar widget API listener accepting. Generation={listenerGeneration}, Session={Process.GetCurrentProcess().SessionId}, Pipe={pipeName}");

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    NamedPipeServerStream? server = null;
                    try
                    {
                        try
                        {
                            server = CreatePipeServer(pipeName);
                            // The token cancels the wait, so Stop or a restart also ends a loop
                            // that has no client.
                            await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                            // The connection time and request id stamped here are what the
                            // idle-restart rule and the health report read.
                            long requestId = Interlocked.Increment(ref nextRequestId);
                            Interlocked.Exchange(ref lastClientConnectedTicks, DateTime.UtcNow.Ticks);
                            Interlocked.Exchange(ref lastRequestId, requestId);
                            Logger.Info($"Game Bar widget API client connected. RequestId={requestId}, Generation={listenerGeneration}, Session={Process.GetCurrentProcess().SessionId}, Pipe={pipeName}");

                            NamedPipeServerStream connection = server;
                            // Not awaited, so a slow client never delays accepting the next one;
                            // the handler owns and disposes the stream.
                            _ = Task.Run(() => HandleClientAsync(connection, pipeName, listenerGeneration, requestId, ct));
                            // Clearing the local keeps the finally block from disposing a stream
                            // the handler now owns.
                            server = null;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        catch (Exception exception)
                        {
                            // Covers failures from creating the server or accepting a client; a
                            // server created before the failure is disposed in finally.
                            Logger.Warning($"Game Bar widget API listener failed. Generation={listenerGeneration}, Pipe={pipeName}, Error={exception.GetType().Name}, HResult={exception.HResult:X8}, Message={exception.Message}");

                            try
                            {
                                await Task.Delay(ListenerFailureRetryDelay, ct).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        // Non-null only when no client was handed off, that is, after a failure or
                        // cancellation.
                        server?.Dispose();
                    }
                }
            }
            finally
            {
                Logger.Info($"Game Bar widget API listener stopped. Generation={listenerGeneration}, Pipe={pipeName}, Cancellation={ct.IsCancellationRequested}");
            }
        }

        /// <summary>
        /// Serves exactly one request per connection: one line in, one JSON line out, then the
        /// stream is disposed. A linked token adds a 3-second limit on top of generation
        /// cancellation; it is passed only to the read of the request line.
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream server, string pipeName, int listenerGeneration, long requestId, CancellationToken cancellation)
        {
            using (server)
            using (CancellationTokenSource requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                requestCancellation.CancelAfter(TimeSpan.FromSeconds(3));

                try
                {
                    // leaveOpen keeps the reader and writer from closing the pipe when they are
                    // disposed; the outer using disposes it last. With no BOM detection or
                    // emission, bytes are plain UTF-8 in both directions.
                    using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, 1024, leaveOpen: true);
                    // AutoFlush sends each response line to the client as soon as it is written,
                    // and the line ending is a single \n on every platform.
                    using var writer = new StreamWriter(server, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 1024, leaveOpen: true)
                    {
                        AutoFlush = true,
                        NewLine = "\n"
                    };

                    string line = await ReadLimitedLineAsync(reader, requestCancellation.Token).ConfigureAwait(false);
                    HandshakeRequest? request = null;
                    // Empty input from a client that closed without sending, or malformed JSON,
                    // throws here; the exception is dropped and request stays null, which produces
                    // the 400 response.
                    try
                    {
                        request = JsonSerializer.Deserialize<HandshakeRequest>(line, jsonOptions);
                    }
                    catch
                    {
                    }

                    // A valid request line looks like
                    // {"type":"easybluetooth.gamebar_widget_state.request","schemaVersion":1}.
                    if (!TryCreateRequest(request))
                    {
                        await writer.WriteLineAsync(CreateResponse(400, "Invalid Game Bar widget API request", null)).ConfigureAwait(false);
                        LogAccess(requestId, listenerGeneration, pipeName, 400, "Invalid Game Bar widget API request");
                        return;
                    }

                    // The setting is read per request, so changing it takes effect on the next
                    // connection without restarting listeners.
                    if (!AppSettings.UnifiedApiEnabled)
                    {
                        await writer.WriteLineAsync(CreateResponse(503, "Unified API is disabled", null)).ConfigureAwait(false);
                        LogAccess(requestId, listenerGeneration, pipeName, 503, "Unified API is disabled");
                        return;
                    }

                    UnifiedApiStatusPayload payload = snapshotProvider.BuildStatusPayload(1);
                    // Response example: {"code":200,"message":"OK","data":{...}}, with data
                    // serialized from the payload's runtime type because the property is typed
                    // object.
                    await writer.WriteLineAsync(CreateResponse(200, "OK", payload)).ConfigureAwait(false);
                    LogAccess(requestId, listenerGeneration, pipeName, 200, "OK", payload.Devices.Count);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (OperationCanceledException exception)
                {
                    // Reached when only the 3-second request limit fired, e.g. a client that
                    // connects and never sends a newline; generation cancellation is caught
                    // silently above.
                    Logger.Warning($"Game Bar widget API request canceled. RequestId={requestId}, Generation={listenerGeneration}, Pipe={pipeName}, Message={exception.Message}");
                }
                catch (Exception exception)
                {
                    // Includes InvalidDataException from an over-long line; no response is written
                    // in that case.
                    Logger.Warning($"Game Bar widget API request failed. RequestId={requestId}, Generation={listenerGeneration}, Pipe={pipeName}, Error={exception.GetType().Name}, HResult={exception.HResult:X8}, Message={exception.Message}");
                }
            }
        }

        /// <summary>
        /// devicesCount defaults to -1 so that error responses omit the Devices field.
        /// </summary>
        private static void LogAccess(long requestId, int generation, string pipeName, int statusCode, string operation, int devicesCount = -1)
        {
            string devicesSuffix = devicesCount >= 0 ? $" Devices={devicesCount}" : string.Empty;
            Logger.Info($"Game Bar widget API access. RequestId={requestId}, Generation={generation}, Pipe={pipeName}, Status={statusCode}{devicesSuffix}, Message={operation}");
        }

        /// <summary>
        /// Ordinal match on type plus an exact schema version; a null request from a parse failure
        /// fails the first test.
        /// </summary>
        private static bool TryCreateRequest(HandshakeRequest? request)
        {
            return request != null &&
                   string.Equals(request.Type, RequestType, StringComparison.Ordinal) &&
                   request.SchemaVersion == ApiSchemaVersion;
        }

        /// <summary>
        /// data is null for the 400 and 503 responses.
        /// </summary>
        private string CreateResponse(int code, string message, object? data)
        {
            var message_obj = new ApiResponse
            {
                Code = code,
                Message = message,
                Data = data
            };
            return JsonSerializer.Serialize(message_obj, jsonOptions);
        }

        /// <summary>
        /// Reads one character at a time, so the length check runs after every character. Carriage
        /// returns are dropped, so \r\n endings work, and end of stream returns what was read so
        /// far, possibly an empty string.
        /// </summary>
        private static async Task<string> ReadLimitedLineAsync(StreamReader reader, CancellationToken cancellation)
        {
            var sb = new StringBuilder();
            var buffer = new char[1];

            while (true)
            {
                // WaitAsync throws once the token is cancelled, even if the pending read does not
                // observe the token itself.
                int read = await reader.ReadAsync(buffer, 0, 1).WaitAsync(cancellation).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                char c = buffer[0];
                if (c == '\n')
                {
                    break;
                }

                if (c != '\r')
                {
                    sb.Append(c);
                }

                // Checked after appending, so a 4096-character line passes and the 4097th kept
                // character throws; carriage returns do not count.
                if (sb.Length > MaxRequestLineCharacters)
                {
                    throw new InvalidDataException("Game Bar widget API request exceeded the size limit.");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each accept cycle builds a new instance with fresh security. The arguments allow up to 4
        /// instances under one name and set byte mode, asynchronous I/O, 64 KiB in and out buffers
        /// and a non-inheritable handle.
        /// </summary>
        private static NamedPipeServerStream CreatePipeServer(string pipeName)
        {
            PipeSecurity security = CreatePipeSecurity();
            return NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.InOut,
                4,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                65536,
                65536,
                security,
                HandleInheritability.None);
        }

        /// <summary>
        /// Caller must hold listenerGate. Returns true when there is no listener array, when any
        /// accept task has completed (only those are described), or when no task has ended but the
        /// last client connection is at least ListenerIdleRestartInterval old. Example: a client
        /// last connected 200 seconds ago gives 200s ≥ 180s, so the generation is restarted; a
        /// generation no client ever reached is never restarted for idleness.
        /// </summary>
        private bool HasListenerProblemLocked(PipeListener[]? listeners, long nowTicks, out string reason)
        {
            if (listeners == null || listeners.Length == 0)
            {
                reason = "Game Bar widget API listener state is incomplete.";
                return true;
            }

            PipeListener[] unhealthyListeners = listeners.Where(listener => listener.Task.IsCompleted).ToArray();
            if (unhealthyListeners.Length == 0)
            {
                long lastConnectedTicks = Interlocked.Read(ref lastClientConnectedTicks);
                if (lastConnectedTicks > 0)
                {
                    // Math.Max stops a backwards clock step from making the age negative.
                    TimeSpan healthyAge = TimeSpan.FromTicks(Math.Max(0, nowTicks - lastConnectedTicks));
                    if (healthyAge >= ListenerIdleRestartInterval)
                    {
                        reason =
                            $"Game Bar widget API listener remained healthy for {FormatDuration(healthyAge)}: " +
                            string.Join(';', listeners.Select(DescribeListener));
                        return true;
                    }
                }

                reason = string.Empty;
                return false;
            }

            reason =
                string.Join(';', unhealthyListeners.Select(DescribeListener));
            return true;
        }

        /// <summary>
        /// For faulted tasks, GetBaseException unwraps the AggregateException, so the log shows the
        /// underlying error type and message.
        /// </summary>
        private static string DescribeListener(PipeListener listener)
        {
            string description = $"Pipe={listener.PipeName}, TaskStatus={listener.Task.Status}";
            if (listener.Task.IsFaulted && listener.Task.Exception != null)
            {
                Exception exception = listener.Task.Exception.GetBaseException();
                description += $", Exception={exception.GetType().Name}, Error={exception.Message}";
            }

            return description;
        }

        /// <summary>
        /// Caller must hold listenerGate. Returns a log line at most once per
        /// ListenerHealthReportInterval and null otherwise; the first healthy check of a generation
        /// always reports because its report time was reset to 0. HealthyFor counts from the later
        /// of generation start and last client connection.
        /// </summary>
        private string? ShouldReportHealthyRecoveryLocked(long healthyTicks)
        {
            long lastReportTicks = Interlocked.Read(ref lastHealthReportTicks);
            if (lastReportTicks > 0 &&
                TimeSpan.FromTicks(healthyTicks - lastReportTicks) < ListenerHealthReportInterval)
            {
                return null;
            }

            // Recorded before the text is built, so the next report is due 2 minutes after this
            // check.
            Interlocked.Exchange(ref lastHealthReportTicks, healthyTicks);

            long connectedTicks = Interlocked.Read(ref lastClientConnectedTicks);
            long startedTicks = Interlocked.Read(ref listenerStartedTicks);
            // Example: start at tick S, client at S+40s and check at S+90s gives HealthyFor=50s;
            // with no client it would be 90s.
            long referenceTicks = connectedTicks > 0 ? Math.Max(connectedTicks, startedTicks) : startedTicks;
            TimeSpan healthyAge = referenceTicks > 0
                ? TimeSpan.FromTicks(Math.Max(0, healthyTicks - referenceTicks))
                : TimeSpan.Zero;
            string pipeNames = listeners == null
                ? "none"
                : string.Join(';', listeners.Select(DescribeListener));

            return
                $"Game Bar widget API listener health restored. Generation={generation}, " +
                $"Session={Process.GetCurrentProcess().SessionId}, Pipes={listeners?.Length ?? 0}, " +
                $"LastClient={FormatTicks(connectedTicks)}, LastRequestId={Interlocked.Read(ref lastRequestId)}, " +
                $"HealthyFor={FormatDuration(healthyAge)}, Pipe={pipeNames}";
        }

        /// <summary>
        /// Zero or negative means no client yet; other values print as round-trip ISO 8601 in UTC.
        /// </summary>
        private static string FormatTicks(long ticks)
        {
            if (ticks <= 0)
            {
                return "never";
            }

            return new DateTime(ticks, DateTimeKind.Utc).ToString("O");
        }

        /// <summary>
        /// Whole seconds, truncated: 179.9 seconds prints as 179s.
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }

            return $"{(long)duration.TotalSeconds}s";
        }

        /// <summary>
        /// Swallows any exception, e.g. ObjectDisposedException from a source that was already
        /// disposed, so a stop or restart always goes on.
        /// </summary>
        private static void CancelListenerTokenSource(CancellationTokenSource? cancellation)
        {
            try
            {
                cancellation?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does not wait: it schedules StopListenerStateAsync in the background and returns.
        /// Nothing is scheduled when all three are null, as on a first Start or a second Stop.
        /// </summary>
        private static void StopListenerState(
            CancellationTokenSource? cancellation,
            PipeListener[]? listeners,
            Task? monitorTask,
            int generation)
        {
            if (cancellation == null && listeners == null && monitorTask == null)
            {
                return;
            }

            _ = Task.Run(() => StopListenerStateAsync(cancellation, listeners, monitorTask, generation));
        }

        /// <summary>
        /// Waits up to ListenerShutdownTimeout for the accept loops and monitor of one generation,
        /// logs a fault or a timeout, and disposes the token source in every case. The caller must
        /// already have cancelled that source, or the accept loops will not finish within the
        /// timeout.
        /// </summary>
        private static async Task StopListenerStateAsync(
            CancellationTokenSource? cancellation,
            PipeListener[]? listeners,
            Task? monitorTask,
            int generation)
        {
            try
            {
                var tasksToWait = new List<Task>();
                if (listeners != null)
                {
                    tasksToWait.AddRange(listeners.Select(listener => listener.Task));
                }

                if (monitorTask != null)
                {
                    tasksToWait.Add(monitorTask);
                }

                if (tasksToWait.Count > 0)
                {
                    Task allTasks = Task.WhenAll(tasksToWait);
                    Task completed = await Task.WhenAny(allTasks, Task.Delay(ListenerShutdownTimeout)).ConfigureAwait(false);
                    if (completed == allTasks)
                    {
                        try
                        {
                            // Awaiting the completed WhenAll rethrows the first fault; a
                            // cancellation-only outcome is ignored.
                            await allTasks.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception exception)
                        {
                            Logger.Warning($"Game Bar widget API listener stop failed. Generation={generation}, Error={exception.GetType().Name}, HResult={exception.HResult:X8}, Message={exception.Message}");
                        }
                    }
                    else
                    {
                        // The token source is still disposed below after a timeout.
                        Logger.Warning($"Game Bar widget API listener restart wait timed out. Generation={generation}");
                    }
                }
            }
            finally
            {
                try
                {
                    cancellation?.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Always includes LocalPipeName. For each AppContainer name whose SID resolves, it adds
        /// two names built from the session id and the SID string; session 1, for example, gives
        /// …v1.s1.{sid}.alias and …v1.s1.{sid}.profile. Unresolved names add nothing, and the
        /// case-insensitive Distinct drops repeats.
        /// </summary>
        private static string[] BuildPipeNames()
        {
            var names = new List<string>
            {
                LocalPipeName
            };

            int sessionId = Process.GetCurrentProcess().SessionId;

            foreach (string legacyName in AppContainerIdentityNames)
            {
                SecurityIdentifier? sid = ResolveWindowsIdentity(legacyName);
                if (sid == null)
                {
                    continue;
                }

                string pipeBase = $@"LOCAL\EasyBluetooth.GameBarWidget.v1.s{sessionId}.{sid.Value}";
                names.Add($@"{pipeBase}.alias");
                names.Add($@"{pipeBase}.profile");
            }

            return names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Grants full control to the current process user and read/write to each resolvable
        /// AppContainer SID; no other rule is added here.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();

            SecurityIdentifier? currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser != null)
            {
                security.AddAccessRule(new PipeAccessRule(
                    currentUser,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }

            foreach (string legacyName in AppContainerIdentityNames)
            {
                AddLegacyPipeAccessRule(security, legacyName);
            }

            return security;
        }

        /// <summary>
        /// An unresolved SID is skipped and a failure to add the rule is only logged, so the pipe
        /// is still created for the current user.
        /// </summary>
        private static void AddLegacyPipeAccessRule(PipeSecurity security, string legacyName)
        {
            SecurityIdentifier? sid = ResolveWindowsIdentity(legacyName);
            if (sid == null)
            {
                return;
            }

            try
            {
                security.AddAccessRule(new PipeAccessRule(
                    sid,
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            }
            catch (Exception exception)
            {
                Logger.Warning($"Failed to grant Game Bar pipe access. Name={legacyName}, Error={exception.Message}");
            }
        }

        /// <summary>
        /// Registry lookup first; the native derivation runs only when that returns null.
        /// </summary>
        private static SecurityIdentifier? ResolveWindowsIdentity(string legacyName)
        {
            return ResolveAppContainerRegistrySid(legacyName) ?? TryDeriveAppContainerSidFromName(legacyName);
        }

        /// <summary>
        /// Scans the current user's AppContainer storage profiles: each subkey name is a SID
        /// string, and its Moniker value holds the container name, compared case-insensitively. The
        /// first match wins; a missing root, no match or any error gives null.
        /// </summary>
        private static SecurityIdentifier? ResolveAppContainerRegistrySid(string legacyName)
        {
            try
            {
                using RegistryKey? profileRoot = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage");
                if (profileRoot == null)
                {
                    return null;
                }

                foreach (string sidString in profileRoot.GetSubKeyNames())
                {
                    using RegistryKey? profileKey = profileRoot.OpenSubKey(sidString);
                    string? rawName = profileKey?.GetValue("Moniker") as string;
                    if (!string.Equals(rawName, legacyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A subkey name that is not a valid SID string throws here, and the catch logs
                    // it and ends the scan.
                    return new SecurityIdentifier(sidString);
                }
            }
            catch (Exception exception)
            {
                Logger.Warning($"Failed to resolve AppContainer registry identity for Game Bar pipe. Name={legacyName}, Error={exception.Message}");
            }

            return null;
        }

        /// <summary>
        /// Derives the SID from the container name natively; a nonzero HRESULT, a null pointer or
        /// an exception gives null with a warning.
        /// </summary>
        private static SecurityIdentifier? TryDeriveAppContainerSidFromName(string legacyName)
        {
            IntPtr sidPointer = IntPtr.Zero;
            try
            {
                int result = DeriveAppContainerSidFromAppContainerName(legacyName, out sidPointer);
                if (result != 0 || sidPointer == IntPtr.Zero)
                {
                    Logger.Warning($"Failed to derive AppContainer SID for Game Bar pipe. Name={legacyName}, Error={result}");
                    return null;
                }

                return new SecurityIdentifier(sidPointer);
            }
            catch (Exception exception)
            {
                Logger.Warning($"Failed to derive AppContainer SID for Game Bar pipe. Name={legacyName}, Error={exception.Message}");
                return null;
            }
            finally
            {
                // Frees the native buffer on every path, including when SecurityIdentifier
                // construction throws.
                if (sidPointer != IntPtr.Zero)
                {
                    _ = LocalFree(sidPointer);
                }
            }
        }

        /// <summary>
        /// Pairs a pipe name with its accept-loop task, so health checks and logs can say which
        /// pipe stopped.
        /// </summary>
        private sealed class PipeListener
        {
            public PipeListener(string pipeName, Task task)
            {
                PipeName = pipeName;
                Task = task;
            }

            public string PipeName { get; }

            public Task Task { get; }
        }

        /// <summary>
        /// The defaults make a request missing either field fail validation: an empty type never
        /// equals RequestType, and 0 never equals ApiSchemaVersion.
        /// </summary>
        private sealed class HandshakeRequest
        {
            public string Type { get; set; } = string.Empty;
            public int SchemaVersion { get; set; }
        }

        /// <summary>
        /// Serialized as code, message and data under the camelCase policy.
        /// </summary>
        private sealed class ApiResponse
        {
            public int Code { get; init; }
            public string Message { get; init; } = string.Empty;
            public object? Data { get; init; }
        }
    }
}
