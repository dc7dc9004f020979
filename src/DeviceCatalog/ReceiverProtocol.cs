/*
 * Builds 64-byte probe frames, checks 64-byte status replies and serial replies, and holds lookup
 * tables for product ids and for display text keyed by a cid and mid pair. Outgoing probes carry
 * 0x08 in byte 0 and 0x72 in byte 2, while accepted replies must carry 0x72 in byte 1 and zero in
 * byte 2. The serial check expects 0x4a in byte 5, the same value BuildProbeFrame handles
 * specially as mid 74. It reads a little-endian 32-bit mid that LookupText then maps together with
 * the cid.
 */
using System.Collections.Generic;
using Localization;

namespace DeviceCatalog;
    internal static class ReceiverProtocol
    {
        /// <summary>
        /// Mid 74 sets bytes 3 and 7 to 8 and 6; any other mid gives 2 and 1.
        /// </summary>
        internal static byte[] BuildProbeFrame(byte mid,bool needsResponse)
        {
            byte[] arr = new byte[64]; // 初始化 64 字节的缓冲区
            arr[0] = 8; // 0x08
            arr[2] = 0x72;
            arr[3] = mid == 74 ? (byte)8 : (byte)2;
            arr[5] = needsResponse ? (byte)1 : (byte)0;
            arr[6] = mid;
            arr[7] = mid == 74 ? (byte)6 : (byte)1;

            // Byte 1 is the wrapping byte sum of bytes 2 to 63. Mid 74 with needsResponse true
            // gives 114+8+1+74+6=203, which is 0xCB. Mid 0x0f without a response gives
            // 114+2+15+1=132, which is 0x84.
            for (int i = 2; i < arr.Length; i++) {
                arr[1] += arr[i];
            }

            return arr;
        }
        /// <summary>
        /// Only an exact length of 64 that fits in the buffer is accepted. Byte 5 must echo the
        /// requested mid and byte 6 must be 1.
        /// </summary>
        internal static bool TryReadStatus(byte[] data,int length,byte mid,out int len)
        {
            len = 0;
            if (length != 64 || data.Length<length)
            {
                return false;
            }
            if (data[0] != 0x08 || data[1] != 0x72 || data[2] != 0x00 || data[4] != 0x00 || data[5] != mid || data[6] != 0x01)
            {
                return false;
            }
            // len is written before the range check, so a false return can still leave it
            // non-zero. Byte 7 may be at most 1 for mid 0x0f and at most 100 for any other mid.
            len= data[7];
            return len <= (mid==0x0f?1:100);
        }
        /// <summary>
        /// Both outputs stay 0 on failure. The length must be at least 13 so that bytes 8 to 12
        /// exist, and no larger than the buffer.
        /// </summary>
        internal static bool TryReadSerial(byte[] data, int length, out byte cid, out uint mid)
        {
            cid = 0;
            mid = 0;
            if (length < 13 || length>data.Length)
            {
                return false;
            }
            if (data[0] != 0x08 || data[1] != 0x72 || data[2] != 0x00 || data[5] != 0x4a)
            {
                return false;
            }
            cid = data[8];
            // Bytes 9 to 12 are read least significant first: 0x34 0x12 0x00 0x00 gives mid
            // 0x1234.
            mid=(uint)data[9] | ((uint)data[10] << 8) | ((uint)data[11] << 16) | ((uint)data[12] << 24);
            return true;
        }
        /// <summary>
        /// Checks only the second table and ignores the vendor, while IsKnownReceiver requires
        /// vendor 14139 and accepts either table.
        /// </summary>
        internal static bool IsKnownProduct(int pid)=>LongResponsePids.Contains(pid);
        internal static bool IsKnownReceiver(int vid, int pid)
        {
            return vid == 14139
                && (LightLongReplyPids.Contains(pid)||LongResponsePids.Contains(pid));
        }
        /// <summary>
        /// Returns null for any pair not listed. Several pairs share a table entry, and only cid
        /// values 1, 2 and 8 appear.
        /// </summary>
        internal static string? LookupText(byte cid,uint mid)
        {
            return (cid, mid) switch
            {
                (1, 1) => StringTable.BOI(),
                (1, 2) => StringTable.BOZ(),
                (1, 3) => StringTable.BOh(),
                (1, 4) => StringTable.BOk(),
                (1, 6) => StringTable.BON(),
                (1, 7) => StringTable.BOz(),
                (1, 8) => StringTable.BoC(),
                (1, 9) => StringTable.BOn(),
                (1, 10) => StringTable.BOP(),
                (1, 12) => StringTable.Boc(),
                (1, 13) => StringTable.BoD(),
                (1, 14) => StringTable.Bod(),
                (1, 15) => StringTable.BOn(),
                (1, 16) => StringTable.BOi(),
                (1, 17) => StringTable.BoE(),
                (1, 18) => StringTable.BoE(),
                (1, 19) => StringTable.BoA(),
                (1, 21) => StringTable.BOP(),
                (1, 22) => StringTable.Bnz(),
                (1, 24) => StringTable.Boe(),
                (1, 26) => StringTable.BOA(),
                (2, 1) => StringTable.BOy(),
                (2, 2) => StringTable.BNo(),
                (2, 3) => StringTable.Bnc(),
                (2, 4) => StringTable.BNy(),
                (2, 5) => StringTable.BNO(),
                (2, 6) => StringTable.Bnf(),
                (2, 7) => StringTable.BOY(),
                (2, 8) => StringTable.BnF(),
                (2, 9) => StringTable.BNq(),
                (2, 13) => StringTable.BNy(),
                (2, 14) => StringTable.BOy(),
                (2, 15) => StringTable.BoG(),
                (2, 16) => StringTable.BOx(),
                (2, 17) => StringTable.Boa(),
                (2, 19) => StringTable.BOX(),
                (2, 21) => StringTable.BNO(),
                (2, 22) => StringTable.Bof(),
                (2, 25) => StringTable.BNZ(),
                (2, 26) => StringTable.BNy(),
                (2, 28) => StringTable.BnF(),
                (2, 29) => StringTable.BoF(),
                (2, 30) => StringTable.Bnf(),
                (2, 31) => StringTable.BNq(),
                (2, 32) => StringTable.BOw(),
                (2, 33) => StringTable.Bne(),
                (2, 34) => StringTable.BoB(),
                (2, 35) => StringTable.Bob(),
                (2, 38) => StringTable.BoF(),
                (2, 39) => StringTable.BOw(),
                (2, 40) => StringTable.BoB(),
                (2, 41) => StringTable.Bob(),
                (2, 42) => StringTable.Bof(),
                (2, 43) => StringTable.BnF(),
                (2, 44) => StringTable.BNq(),
                (8, 1) => StringTable.BoC(),
                _ => null
            };
        }

        /// <summary>
        /// Read only by IsKnownReceiver.
        /// </summary>
        private static readonly HashSet<int> LightLongReplyPids = new HashSet<int>()
        {
            4436, 4571, 4625, 4627, 4628, 4629, 4642, 4643, 4644, 4666, 4684, 4685, 4689, 4707, 4708, 4712,
            4731, 4743, 4744, 4751, 4761, 4762, 4766, 4785, 4814, 4816, 4818, 4824, 4825, 4828, 4830, 4833,
            4835, 4844, 4849, 4864, 4865, 4868, 4869, 4870, 4871, 4872, 4875, 4878, 4879, 4880, 4881, 4882,
            4884, 4900, 4913, 4919, 4920, 4924, 4931, 4932, 4940, 4941, 4942, 4943, 4944, 4955, 4956, 4957,
            4958, 4966, 4967, 4968, 4969
        };

        /// <summary>
        /// Read by both IsKnownProduct and IsKnownReceiver.
        /// </summary>
        private static readonly HashSet<int> LongResponsePids = new HashSet<int>()
        {
            4437, 4572, 4630, 4687, 4752, 4753, 4783, 4813, 4817, 4842, 4853, 4866, 4885, 4914, 4926, 4927,
            4934, 4935, 4936, 4939
        };
    }
