#pragma warning disable CS0169, CS0649

using System;
using WinRT;

namespace ABI.MelroLia.Devices
{
    using global::MelroLia.Devices;

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
#if EMBED
    internal
#else
    public
#endif
    struct D4XDevice
    {
        public static IObjectReference CreateMarshaler(global::MelroLia.Devices.D4XDevice obj) => obj is not null ? MarshalInspectable<global::MelroLia.Devices.D4XDevice>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, global::ABI.MelroLia.Devices.ID4XDeviceMethods.IID, true) : null;
        public static ObjectReferenceValue CreateMarshaler2(global::MelroLia.Devices.D4XDevice obj) => MarshalInspectable<object>.CreateMarshaler2(obj, global::ABI.MelroLia.Devices.ID4XDeviceMethods.IID, true);

        public static IntPtr GetAbi(IObjectReference value) => value is not null ? MarshalInterfaceHelper<object>.GetAbi(value) : IntPtr.Zero;

        public static global::MelroLia.Devices.D4XDevice FromAbi(IntPtr thisPtr) => global::MelroLia.Devices.D4XDevice.FromAbi(thisPtr);

        public static IntPtr FromManaged(global::MelroLia.Devices.D4XDevice obj) => obj is not null ? CreateMarshaler2(obj).Detach() : IntPtr.Zero;

        public static MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.MarshalerArray CreateMarshalerArray(global::MelroLia.Devices.D4XDevice[] array) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

        public static (int length, IntPtr data) GetAbiArray(object box) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.GetAbiArray(box);

        public static global::MelroLia.Devices.D4XDevice[] FromAbiArray(object box) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.FromAbiArray(box, FromAbi);

        public static void CopyAbiArray(global::MelroLia.Devices.D4XDevice[] array, object box) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.CopyAbiArray(array, box, FromAbi);

        public static (int length, IntPtr data) FromManagedArray(global::MelroLia.Devices.D4XDevice[] array) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.FromManagedArray(array, (o) => FromManaged(o));

        public static void DisposeMarshaler(IObjectReference value) => MarshalInspectable<object>.DisposeMarshaler(value);

        public static void DisposeMarshalerArray(MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.MarshalerArray array) => MarshalInterfaceHelper<global::MelroLia.Devices.D4XDevice>.DisposeMarshalerArray(array);

        public static void DisposeAbi(IntPtr abi) => MarshalInspectable<object>.DisposeAbi(abi);

        public static void DisposeAbiArray(object box) => MarshalInspectable<object>.DisposeAbiArray(box);
    }
}
