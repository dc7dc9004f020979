/*
 * Receives a byte stream over a uniquely named inbound pipe on a background task, writes every
 * chunk unchanged to a file, and passes the same chunk to a parser whose packets are raised
 * through an event. Start launches RunAsync once. WaitStartedAsync and WaitConnectedAsync await
 * its two readiness points and yield false on timeout, cancellation or failure. StopAsync cancels
 * the token and disposes the pipe to unblock a pending wait or read, then waits a bounded time for
 * the loop. Events fire on thread-pool threads, not the caller's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace UsbCapture;

public sealed class PipeServer : IAsyncDisposable
{
    private readonly string _outputPath;
    /// <summary>
    /// One parser instance is fed every chunk in order, so whatever state it keeps carries across
    /// reads.
    /// </summary>
    private readonly CaptureStreamParser _reader = new();
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the capture
    /// task when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource<bool> _listenerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _connectionReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _pipeName;
    private readonly string _pipePath;

    /// <summary>
    /// Set only while RunAsync owns the stream, so StopAsync can dispose it from another thread;
    /// the finally block clears it.
    /// </summary>
    private NamedPipeServerStream? _pipeStream;
    private Task? _runTask;
    private bool _isConnected;

    public PipeServer(string outputPath)
    {
        _outputPath = outputPath;
        // The Guid "N" format gives 32 hex digits without hyphens, so each instance gets its own
        // pipe name.
        _pipeName = $"EasyBluetooth_{Guid.NewGuid():N}";
        _pipePath = @"\\.\pipe\" + _pipeName;
    }

    public event Action<IReadOnlyList<CapturedPacket>>? PacketsRead;
    public event Action<string>? StatusChanged;
    public event Action<Exception>? Failed;

    public string PipeName => _pipeName;
    public string PipePath => _pipePath;
    public bool IsConnected => _isConnected;
    public Task Completion => _runTask ?? Task.CompletedTask;

    public void Start()
    {
        // A second call returns without starting another loop.
        if (_runTask is not null)
        {
            return;
        }

        _runTask = Task.Run(RunAsync);
    }

    public async Task<bool> WaitConnectedAsync(TimeSpan timeout)
    {
        // A timeout only returns false; the server keeps waiting for a client.
        var completed = await Task.WhenAny(_connectionReady.Task, Task.Delay(timeout)).ConfigureAwait(false);
        if (completed != _connectionReady.Task)
        {
            return false;
        }

        // Awaiting rethrows a cancellation or the run's exception, and both become false; Failed
        // carries the actual exception.
        try
        {
            return await _connectionReady.Task.ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> WaitStartedAsync(TimeSpan timeout)
    {
        var completed = await Task.WhenAny(_listenerReady.Task, Task.Delay(timeout)).ConfigureAwait(false);
        if (completed != _listenerReady.Task)
        {
            return false;
        }

        try
        {
            return await _listenerReady.Task.ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    public async Task StopAsync()
    {
        _cancellation.Cancel();

        try
        {
            // Disposing aborts a pending WaitForConnectionAsync or ReadAsync; any error here is
            // ignored.
            _pipeStream?.Dispose();
        }
        catch
        {
        }

        if (_runTask is not null)
        {
            // The wait is capped at three seconds; after that StopAsync returns while the task may
            // still run.
            var completed = await Task.WhenAny(_runTask, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);
            if (completed == _runTask)
            {
                await _runTask.ConfigureAwait(false);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cancellation.Dispose();
    }

    private async Task RunAsync()
    {
        var token = _cancellation.Token;

        try
        {
            // GetDirectoryName returns null for a root path and an empty string for a bare path,
            // so the current directory is created instead.
            var outputDirectory = Path.GetDirectoryName(_outputPath);
            Directory.CreateDirectory(string.IsNullOrEmpty(outputDirectory) ? Environment.CurrentDirectory : outputDirectory);

            using var pipeStream = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous);

            _pipeStream = pipeStream;
            _listenerReady.TrySetResult(true);
            StatusChanged?.Invoke("waiting");
            await pipeStream.WaitForConnectionAsync(token).ConfigureAwait(false);
            _isConnected = true;
            _connectionReady.TrySetResult(true);
            StatusChanged?.Invoke("connected");

            using var outputStream = new FileStream(
                _outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 65536,
                useAsync: true);

            var buffer = new byte[65536];
            while (!token.IsCancellationRequested)
            {
                var bytesRead = await pipeStream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                // A zero-byte read means the client closed its end, so the loop ends normally and
                // the file is flushed.
                if (bytesRead == 0)
                {
                    break;
                }

                // Bytes reach the file before parsing, so a parser exception still leaves the
                // chunk recorded.
                await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), token).ConfigureAwait(false);

                var packets = _reader.ReadPackets(buffer.AsSpan(0, bytesRead));
                if (packets.Count > 0)
                {
                    PacketsRead?.Invoke(packets);
                }
            }

            // CancellationToken.None lets the flush finish even when the loop exited because
            // cancellation was requested.
            await outputStream.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            StatusChanged?.Invoke("finished");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A stop is not reported through Failed; waiters see a canceled task and get false.
            // TrySet calls do nothing on a source already completed.
            _listenerReady.TrySetCanceled(token);
            _connectionReady.TrySetCanceled(token);
        }
        catch (Exception ex)
        {
            _listenerReady.TrySetException(ex);
            _connectionReady.TrySetException(ex);
            Failed?.Invoke(ex);
        }
        finally
        {
            _pipeStream = null;
        }
    }
}
