/*
 * Opens the device stream in the constructor and at once starts a background loop that passes each
 * input report to the callback until the stream ends, fails or the reader is disposed. Dispose can
 * come from the owner or from the loop on exit, and IsRunning turns false either way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Devices2;
using HidSharp;
using static EasyBluetooth.Services.Logger;

namespace HidBattery;

/// <summary>Reads input reports from an opened HID stream on a background task until disposed.</summary>
internal sealed class HidReportReader : IBackgroundReader, IDisposable
{
    private readonly HidStream _stream;
    private readonly Task _readTask;
    private int _stopped;

    internal HidReportReader(HidDevice device, Action<ReadOnlyMemory<byte>> receive)
    {
        _stream = device.Open();
        _readTask = Task.Run(() => ReadLoop(device.DevicePath, receive));
    }

    public bool IsRunning => !_readTask.IsCompleted && Volatile.Read(ref _stopped) == 0;

    private void ReadLoop(string path, Action<ReadOnlyMemory<byte>> receive)
    {
        try
        {
            // The one-second timeout makes Read return regularly so the loop rechecks _stopped,
            // and the timeouts are swallowed below.
            _stream.ReadTimeout = 1000;
            var buffer = new byte[Protocol2.ReportLength];
            while (Volatile.Read(ref _stopped) == 0)
            {
                try
                {
                    var read = _stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    // The same buffer is reused for every read, so the memory given to receive is
                    // valid only during the call.
                    receive(buffer.AsMemory(0, read));
                }
                catch (TimeoutException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Disposing closes the stream and makes Read throw, so that expected failure is not
            // logged.
            if (Volatile.Read(ref _stopped) == 0)
                Syndiag($"Dell24: input read failed for {path}, HRESULT=0x{ex.HResult:X8}, {ex.Message}");
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent across threads: only the first call closes the stream.
        if (Interlocked.Exchange(ref _stopped, 1) == 0)
            _stream.Dispose();
    }
}
