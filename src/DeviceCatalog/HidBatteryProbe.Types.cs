/*
 * Declares the device kinds that select a read strategy in ReadStatus, which handles seven of them
 * and returns null for the rest. It also declares the parser delegate that TryQuery uses.
 */
namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe
    {
        #region Types
        public enum DeviceKind
        {
            Standard = 0,
            StandardAlt = 1,
            Primary = 2,
            PrimaryAlt = 3,
            Secondary = 4,
            SecondaryAlt = 5,
            Tertiary = 6,
            TertiaryAlt = 7,
            Extra = 8,
            ExtraAlt = 9,
            Fourth = 10,
            FourthAlt = 11,
            Fifth = 12,
        }

        private delegate bool ReportReader<TValue>(byte[] buffer, int length, out TValue value);
        #endregion
    }
}
