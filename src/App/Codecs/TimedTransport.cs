/*
 * Runs request and reply exchanges with a receiver over an IStreamTransform within one 3000 ms
 * budget that starts at construction and is shared by every later call. Sleep, SendCommand and
 * ReadResponse check cancellation and the budget first and throw TimeoutException once it is
 * spent. TryGetStatus chains them for one status poll, FindReceiverId repeats polls and commands
 * to get an id, and TryReadBattery sends one query and reads until a matching reading arrives.
 */
using System;
using Localization;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace App.Codecs {
    internal sealed class TimedTransport {
        private readonly IStreamTransform channel;
        private readonly CancellationToken token;
        private readonly Func<long> elapsed;
        private readonly Action<int> delay;
        internal bool Expired => this.elapsed() >= 3000L;
        internal TimedTransport(IStreamTransform Channel, CancellationToken Cancellation, Func<long>? Elapsed = null, Action<int>? Delay = null) {
            channel = Channel;
            token = Cancellation;
            Stopwatch stopwatch = Stopwatch.StartNew();
            elapsed = Elapsed ?? (() => stopwatch.ElapsedMilliseconds);
            // WaitOne returns true only when the token is signalled, so cancellation ends the wait
            // early and throws; a timeout simply returns.
            delay = Delay ?? ((DelayRemaining) => {
                if (token.WaitHandle.WaitOne(DelayRemaining)) {
                    token.ThrowIfCancellationRequested();
                }
            });
        }
        internal static void CheckCancelled(CancellationToken Cancellation) {
            Cancellation.ThrowIfCancellationRequested();
            // Runs after the token check, so cancellation is reported before PauseGate is
            // consulted.
            global::Core.PauseGate.ThrowIfDisallowed();
        }
        private void Sleep(int Delay) {
            token.ThrowIfCancellationRequested();
            if (this.Expired) {
                throw new TimeoutException(StringTable.BbU());
            }
            // Clamps the wait to the remaining budget, at least 1 ms: at 2995 ms elapsed,
            // Sleep(100) waits 5 ms.
            delay(Math.Min(Delay, Math.Max(1, 3000 - (int)elapsed())));
        }
        private void SendCommand(byte Cmd, bool Keyboard = true) {
            CheckCancelled(token);
            if (this.Expired) {
                throw new TimeoutException(StringTable.BbU());
            }
            channel.WriteChunk(Protocol2.BuildCommand(Cmd, Keyboard));
        }
        private byte[] ReadResponse() {
            token.ThrowIfCancellationRequested();
            if (this.Expired) {
                throw new TimeoutException(StringTable.BbU());
            }
            byte[] reply = channel.Finish();
            // Only a 65-byte reply with report id 0 passes, returning its 64-byte body; anything
            // else becomes an empty array, which TryParseStatus rejects.
            return reply.Length != 65 || reply[0] != 0 ? Array.Empty<byte>() : reply.AsSpan(1).ToArray();
        }
        internal bool TryGetStatus(out Protocol2.DeviceStatus State) {
            this.Sleep(10);
            this.SendCommand(247);
            this.Sleep(10);
            return Protocol2.TryParseStatus(this.ReadResponse(), out State);
        }
        internal uint? FindReceiverId(bool Keyboard) {
            // Up to three rounds: poll up to five times for a usable, send-ready side, send 246
            // and 143, then poll for a readable side before asking for the id with 252. Because
            // Sleep throws once the budget is spent, the method can end in TimeoutException
            // instead of null.
            for (int attempt = 0; attempt < 3 && !this.Expired; attempt++) {
                var sendReady = false;
                for (int read = 0; read < 5 && !this.Expired; read++) {
                    this.Sleep(100);
                    if (this.TryGetStatus(out var State) && State.IsUsable(Keyboard) && State.CanSend) {
                        sendReady = true;
                        break;
                    }
                }
                // No send-ready status within five polls ends the search without another round.
                if (!sendReady) {
                    return default;
                }
                this.Sleep(10);
                this.SendCommand(246, Keyboard);
                this.Sleep(10);
                this.SendCommand(143);
                for (int read = 0; read < 5 && !this.Expired; read++) {
                    this.Sleep(100);
                    if (this.TryGetStatus(out var State) && State.IsUsable(Keyboard) && State.CanRead) {
                        this.Sleep(10);
                        this.SendCommand(252);
                        this.Sleep(10);
                        if (Protocol2.TryParseDeviceId(this.ReadResponse(), out uint deviceId)) {
                            return deviceId;
                        }
                    }
                }
                this.Sleep(500);
            }
            return default;
        }
        internal bool TryReadBattery(byte Command, int Length, byte Response, int TargetPid, out Protocol2.BatteryReading Packet) {
            Packet = default;
            CheckCancelled(token);
            if (this.Expired) {
                return false;
            }
            channel.AppendChunk(Protocol2.BuildPacket(Command, Length));
            while (!this.Expired) {
                token.ThrowIfCancellationRequested();
                byte[] reply;
                try {
                    // Each read waits at most 200 ms and never past the budget. A read timeout
                    // restarts the loop, which rechecks the budget, and replies with another
                    // report id or a rejected body are skipped.
                    reply = channel.ReadChunk(Math.Min(200, Math.Max(1, 3000 - (int)elapsed())));
                } catch (TimeoutException) {
                    continue;
                }
                if (reply.Length >= 1 && reply[0] == Response && Protocol2.TryParseReading(reply.AsSpan(1), TargetPid, out Packet)) {
                    return true;
                }
            }
            return false;
        }
    }
}
