/*
 * Immutable description of one device's battery exchange: the query length, prefix and padding
 * flag read by BatteryProtocol2.BuildQuery, and the reply header, minimum length and byte indices
 * read by TryParseReport. Values are set once in the constructor and only read afterwards.
 */
namespace BatteryProtocol
{
    sealed class ProtocolSpec
    {
        private readonly string _Name;
        private readonly int _QueryLength;
        private readonly int _MinimumResponseLength;
        private readonly int _BatteryIndex;
        private readonly int _ChargingIndex;
        private readonly int? _RightBatteryIndex;
        private readonly int? _CaseBatteryIndex;
        private readonly int _ResponseIndexBase;
        private readonly byte[] _QueryPrefix;
        private readonly byte[] _ResponseHeader;
        private readonly bool _PadQueryToRequestedLength;

        /// <summary>
        /// Indices count from the reply start, less responseIndexBase. minimumResponseLength must
        /// exceed every index and the header length, because TryParseReport checks only that length
        /// before reading.
        /// </summary>
        public ProtocolSpec(
            string name,
            int queryLength,
            int minimumResponseLength,
            int batteryIndex,
            int chargingIndex,
            byte[] queryPrefix,
            byte[] responseHeader,
            bool padQueryToRequestedLength,
            int? rightBatteryIndex = null,
            int? caseBatteryIndex = null,
            int responseIndexBase = 0)
        {
            _Name = name;
            _QueryLength = queryLength;
            _MinimumResponseLength = minimumResponseLength;
            _BatteryIndex = batteryIndex;
            _ChargingIndex = chargingIndex;
            _RightBatteryIndex = rightBatteryIndex;
            _CaseBatteryIndex = caseBatteryIndex;
            _ResponseIndexBase = responseIndexBase;
            _QueryPrefix = queryPrefix;
            _ResponseHeader = responseHeader;
            _PadQueryToRequestedLength = padQueryToRequestedLength;
        }

        public string Name => _Name;
        public int QueryLength => _QueryLength;
        public int MinimumResponseLength => _MinimumResponseLength;
        public int BatteryIndex => _BatteryIndex;
        public int ChargingIndex => _ChargingIndex;
        public int? RightBatteryIndex => _RightBatteryIndex;
        public int? CaseBatteryIndex => _CaseBatteryIndex;
        /// <summary>
        /// True only when both optional indices are set. This alone sends TryParseReport down the
        /// three-level path, where ChargingIndex is not read.
        /// </summary>
        public bool IsMultiBattery => RightBatteryIndex.HasValue && CaseBatteryIndex.HasValue;
        public int ResponseIndexBase => _ResponseIndexBase;
        public byte[] QueryPrefix => _QueryPrefix;
        public byte[] ResponseHeader => _ResponseHeader;
        public bool PadQueryToRequestedLength => _PadQueryToRequestedLength;
    }
}
