/*
 * Wraps a Bluetooth RFCOMM stream socket as a transport that sends and receives raw byte payloads.
 * Instances come only from ConnectAsync, which opens the socket under a three-second limit before
 * the constructor attaches a reader and writer to its streams. SendAsync and ReceiveAsync log each
 * payload as hex, and Dispose tears everything down once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using EasyBluetooth.Services;
using Core;
using Devices2;
using Localization;

namespace App.Aula.HidTransport
{
    internal sealed class RfcommConnection : BoseTransport, IDisposable
    {
        private readonly StreamSocket _socket;
        private readonly DataReader _reader;
        private readonly DataWriter _writer;
        /// <summary>
        /// Starts at 0 and becomes 1 on the first Dispose, so Interlocked.Exchange lets only one
        /// caller run the teardown.
        /// </summary>
        private int _disposed;

        private RfcommConnection(StreamSocket socket)
        {
            _socket = socket;
            // With Partial, LoadAsync completes as soon as some bytes arrive instead of waiting
            // for the full requested count.
            _reader = new DataReader(socket.InputStream)
            {
                InputStreamOptions = InputStreamOptions.Partial
            };
            _writer = new DataWriter(socket.OutputStream);
        }

        public static async Task<RfcommConnection> ConnectAsync(RfcommDeviceService service, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels when either the caller's token fires or three seconds
            // pass.
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(3.0));
            StreamSocket socket = new StreamSocket();
            try
            {
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication).AsTask(cancellationTokenSource.Token);
                // Re-checking after the await treats a connect that finishes just as the timeout
                // fires as cancelled.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                return new RfcommConnection(socket);
            }
            catch
            {
                // The socket is disposed on any failure, including cancellation, so no half-open
                // socket is left behind, and the exception is rethrown unchanged.
                socket.Dispose();
                throw;
            }
        }

        public async Task SendAsync(byte[] payload, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            Logger.Warn(StringTable.CyN() + Convert.ToHexString(payload), StringTable.Cyn(), StringTable.Cym(), 44);
            _writer.WriteBytes(payload);
            // WriteBytes only buffers, and StoreAsync pushes the buffered bytes out to the socket.
            await _writer.StoreAsync().AsTask(cancellationToken);
        }

        public async Task<byte[]> ReceiveAsync(CancellationToken cancellationToken)
        {
            // Loads at most 512 bytes, so one call may return part of a message or a shorter
            // buffer.
            uint count = await _reader.LoadAsync(512u).AsTask(cancellationToken);
            byte[] data = new byte[count];
            _reader.ReadBytes(data);
            Logger.Warn(StringTable.CyM() + Convert.ToHexString(data), StringTable.bzm(), StringTable.Cym(), 54);
            return data;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _socket.Dispose();
            // Each detach and dispose runs in its own catch so a failure on the reader still lets
            // the writer be released.
            try
            {
                _reader.DetachStream();
                _reader.Dispose();
            }
            catch
            {
            }

            try
            {
                _writer.DetachStream();
                _writer.Dispose();
            }
            catch
            {
            }
        }
    }
}
