/*
 * Declares a WinRT game controller interface, identified by its GUID and bound to an ABI helper
 * type, that sends and receives raw byte messages and exposes firmware and hardware versions,
 * product and vendor ids and an instance id.
 */
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;
using Windows.Gaming.Input;
using Windows.Gaming.Input.Custom;

namespace MelroLia.Devices
{
    [WinRT.WindowsRuntimeType("MelroLia.Devices")]
    [Guid("0F2036F6-4979-4FE4-981C-A03DAC01B2DA")]
    [WinRT.WindowsRuntimeHelperType(typeof(ABI.MelroLia.Devices.ID4XDevice))]
    [ContractVersion(typeof(D4XDeviceContract), 65536u)]
    internal interface ID4XDevice : IGameController
    {
        void SendMessage(byte[] pData, byte messageId);
        void SendMessageA(byte[] pData);
        void GetMessageB(byte[] pData, out uint dataSize);
        void SendReceiveMessageC(MessageCRequest request, out MessageCResponse response);
        GameControllerVersionInfo FirmwareVersionInfo { get; }
        ushort HardwareProductId { get; }
        ushort HardwareVendorId { get; }
        GameControllerVersionInfo HardwareVersionInfo { get; }
        uint InstanceId { get; }
    }
}
