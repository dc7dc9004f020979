/*
 * Works out which receiver is attached by checking a fixed vendor and product id pair, then talks
 * to it through caller-supplied write, read and byte-counter delegates to get its model, battery
 * level and charging state. Pair runs up to four exchanges in a fixed order. The first sends seed
 * bytes from ReceiverKeyCache; the rest send 17-byte checksummed frames from
 * BuildRuntimeQueryPayload. BuildRequest sends each frame and polls the read delegate until a
 * reply with a matching message id and checksum arrives, or the counter window closes. A model
 * found in the device database ends the sequence early, and a failed second exchange also ends it
 * with whatever model is known.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using App.Aula;
using Localization;

namespace DeviceCatalog;

internal static class ReceiverPairer
{
    internal const string ReceiverName = "ATK 8K 接收器";


    internal static bool IsPairedReceiver(int vid,int pid)=>vid==14139 && pid ==4569;
    /// <summary>
    /// All three conditions must hold: the family string matches, the Receiver flag is set and the
    /// fixed id pair matches.
    /// </summary>
    internal static bool IsReceiverDevice(DeviceInfo device)=>device.Family==StringTable.BNN() 
        && device.Receiver && IsPairedReceiver(device.Vid,device.Pid);
    /// <summary>
    /// Every exchange uses the same delegates. The token is checked before each send and each read,
    /// so cancelling raises OperationCanceledException instead of returning a partial result.
    /// </summary>
    internal static PairingResult Pair(
        Action<byte[], int> sendToInputDevice,
        Func<int, byte[]> readFromInputDevice,
        Func<int> totalReadBytes,
        CancellationToken token,
        Action<string> log,
        Action<byte[]>? fillNonce = null)
    {
        // An expected length of 0 accepts any length byte, and ReceiverKeyCache parses this reply
        // instead of it being read by index.
        var firstRequest = BuildRequest(ReceiverKeyCache.GetSeedBytes(), 0, 750, sendToInputDevice, readFromInputDevice, totalReadBytes, token, log);
        string? model=null;
        if (firstRequest != null && ReceiverKeyCache.TryParseFrame(firstRequest, firstRequest.Length, out var snapshot))
        {
            model = MapModel(snapshot.Cid, snapshot.Mid);
        }

        // A model already known to DeviceDatabase skips the battery exchanges, so the result has
        // no battery and Charging false.
        if (model!=null && DeviceDatabase.FindDescriptor(model)!=null)
        {
            return new PairingResult(model, null, false);
        }

        if (firstRequest != null)
        {
            // Reached when the first reply arrived but its model was unparsed or unknown; bytes 6
            // and 7 are logged as decimal numbers.
            log(StringTable.BqO() + firstRequest[6] + StringTable.Bqm() + firstRequest[7]);
        }

        var secondRequest = BuildRequest(
            BuildRuntimeQueryPayload(3),
            1, 300,
            sendToInputDevice,
            readFromInputDevice,
            totalReadBytes,
            token,
            log
        );

        // The second exchange must succeed with byte 6 equal to 1; otherwise pairing stops here
        // with no battery data.
        if (secondRequest == null || secondRequest[6] != 1)
        {
            return new PairingResult(model, null, false);
        }

        // Four bytes fill payload indices 6 to 9. When fillNonce is given, it replaces the random
        // fill.
        var nonce = new byte[4];
        if (fillNonce != null)
        {
            fillNonce(nonce);
        }
        else
        {
            for (int i = 0; i < nonce.Length; i++)
            {
                // GetInt32's upper bound is exclusive, so each byte lies in 0 to 254.
                nonce[i] = (byte)RandomNumberGenerator.GetInt32(0xff);
            }
        }

        var thirdRequest = BuildRequest(
            BuildRuntimeQueryPayload(1, nonce),
            8, 750,
            sendToInputDevice,
            readFromInputDevice,
            totalReadBytes,
            token,
            log
        );
        // Bytes 10 and 11 become cid and mid only when no model was found earlier; a byte 10 of 0
        // or 0xff counts as no model.
        if (thirdRequest != null
            && thirdRequest[10] != 0
            && thirdRequest[10]!=0xff
            && model==null)
        {
            model=MapModel(thirdRequest[10],thirdRequest[11]);
        }


        // A message 4 reply only passes BuildRequest when byte 6 is at most 100 and byte 7 is at
        // most 1, so Battery is 0 to 100 and Charging comes from a 0 or 1 flag.
        var fourthRequest=BuildRequest(
            BuildRuntimeQueryPayload(4), 2, 750,sendToInputDevice,readFromInputDevice,totalReadBytes,token,log
        );
        if (fourthRequest != null)
        {
            return new PairingResult(model,fourthRequest[6],fourthRequest[7] == 0x01);
        }
        else
        {
            return new PairingResult(model, null, false);
        }
    }

    /// <summary>
    /// Joins the first table string, cid in decimal, the second table string and mid in decimal;
    /// cid 2, mid 17 puts "2" and "17" in those places.
    /// </summary>
    private static string MapModel(byte cid,byte mid) => $"{StringTable.Bqo()}{cid}{StringTable.StringAt649()}{mid}";

    /// <summary>
    /// The last byte makes the sum of all 17 bytes equal 0x55 modulo 256. Message 3 without a nonce
    /// sums to 8+3=11, so the last byte is 0x4A. A sum above 0x55 wraps: 0x60 gives 0xF5, and
    /// 0x60+0xF5=0x155.
    /// </summary>
    private static byte[] BuildRuntimeQueryPayload(byte messageId,byte[]? nonce=null)
    {
        byte[] payload = new byte[0x11];
        payload[0] = 0x08;
        payload[1] = messageId;
        if (nonce != null)
        {
            payload[5] = 0x08;
            nonce.CopyTo( payload.AsSpan(6));
        }
        payload[^1] = (byte)(0x55 - payload.Sum(b=>(int)b));
        return payload;
    }

    /// <summary>
    /// Returns null when the counter is not positive at the start, or when polling ends without a
    /// valid reply.
    /// </summary>
    private static byte[]? BuildRequest(byte[] payload, int expectedLength, int timeout, Action<byte[], int> write, Func<int, byte[]> read,
        Func<int> totalReadBytes, CancellationToken token, Action<string> log)
    {
        token.ThrowIfCancellationRequested();

        var beforeBytes = totalReadBytes();
        if (beforeBytes <= 0)
            return null;

        // The timeout is subtracted from the counter to set a floor, and polling goes on while the
        // counter stays above it. A count of 1000 with timeout 750 gives a floor of 250; a count
        // of 500 clamps the floor to 0.
        var startBytes = Math.Max(0, beforeBytes - timeout);
        log(StringTable.BqP() + Convert.ToHexString(payload));
        write(payload, Math.Min(250, beforeBytes));
        
        int availableBytes;
        while ((availableBytes = totalReadBytes() - startBytes) > 0)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                // Each read asks for at most 250 of the bytes above the floor; a TimeoutException
                // only sends control back to the loop test.
                var response = read(Math.Min(250, availableBytes));
                
                if (response.Length != 17)
                {
                    continue;
                }

                // A reply must repeat the message id, have zeros in bytes 2 to 4 and a length byte
                // of at least expectedLength, follow the 0x55 checksum rule and not be an exact
                // echo of the payload.
                if (response[0] != 0x08 || response[1] != payload[1] || response[2] != 0 || response[3] != 0
                    || response[4] != 0 || response[5] < expectedLength || (response.Sum(b=>(int)b) & 0xff) != 0x55
                    || response.SequenceEqual(payload) || (payload[1] == 0x04 && (response[6] > 100 || response[7]>1)))
                    continue;

                log(StringTable.Bqp() + Convert.ToHexString(response));
                return response;
            }
            catch (TimeoutException)
            {
                // Continue waiting on timeout
            }
        }

        log(StringTable.BqQ() + payload[1].ToString(StringTable.aBN()) + StringTable.Bqq());
        return null;
    }

    /// <summary>
    /// A null Battery with Charging false means no battery reply was obtained.
    /// </summary>
    internal readonly record struct PairingResult(string? Model, int? Battery = null, bool Charging = false);
}
