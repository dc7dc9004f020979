#pragma warning disable 0169 // The field '...' is never used
#pragma warning disable 0649 // Field is never assigned to, and will always have its default value

using System;
using WinRT;

namespace ABI.MelroLia.Devices
{
    using global::MelroLia.Devices;

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Runtime.InteropServices.Guid("753e6ee6-0e1e-4995-870d-f194e192a701")]
#if EMBED
    internal
#else
    public
#endif
    static partial class MessageBReceivedEvent
    {
        public static readonly IntPtr AbiToProjectionVftablePtr;

        public static IObjectReference CreateMarshaler(global::MelroLia.Devices.MessageBReceivedEvent managedDelegate) => managedDelegate is not null ? global::WinRT.MarshalDelegate.CreateMarshaler(managedDelegate, global::ABI.MelroLia.Devices.MessageBReceivedEvent.IID, true) : null;

        public static ObjectReferenceValue CreateMarshaler2(global::MelroLia.Devices.MessageBReceivedEvent managedDelegate) => global::WinRT.MarshalDelegate.CreateMarshaler2(managedDelegate, global::ABI.MelroLia.Devices.MessageBReceivedEvent.IID, true);

        public static IntPtr GetAbi(IObjectReference value) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.GetAbi(value);

        public static global::MelroLia.Devices.MessageBReceivedEvent FromAbi(IntPtr nativeDelegate) => MarshalDelegate.FromAbi<global::MelroLia.Devices.MessageBReceivedEvent>(nativeDelegate);

        public static global::MelroLia.Devices.MessageBReceivedEvent CreateRcw(IntPtr ptr)
        {
            return new global::MelroLia.Devices.MessageBReceivedEvent(new NativeDelegateWrapper(global::WinRT.ComWrappersSupport.GetObjectReferenceForInterface<global::WinRT.Interop.IUnknownVftbl>(ptr, global::ABI.MelroLia.Devices.MessageBReceivedEvent.IID)).Invoke);
        }

        public static IntPtr FromManaged(global::MelroLia.Devices.MessageBReceivedEvent managedDelegate) => CreateMarshaler2(managedDelegate).Detach();

        public static void DisposeMarshaler(IObjectReference value) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.DisposeMarshaler(value);

        public static void DisposeAbi(IntPtr abi) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.DisposeAbi(abi);

        public static MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.MarshalerArray CreateMarshalerArray(global::MelroLia.Devices.MessageBReceivedEvent[] array) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

        public static (int length, IntPtr data) GetAbiArray(object box) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.GetAbiArray(box);

        public static global::MelroLia.Devices.MessageBReceivedEvent[] FromAbiArray(object box) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.FromAbiArray(box, FromAbi);

        public static void CopyAbiArray(global::MelroLia.Devices.MessageBReceivedEvent[] array, object box) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.CopyAbiArray(array, box, FromAbi);

        public static (int length, IntPtr data) FromManagedArray(global::MelroLia.Devices.MessageBReceivedEvent[] array) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.FromManagedArray(array, (o) => FromManaged(o));

        public static void DisposeMarshalerArray(MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.MarshalerArray array) => MarshalInterfaceHelper<global::MelroLia.Devices.MessageBReceivedEvent>.DisposeMarshalerArray(array);

        public static void DisposeAbiArray(object box) => MarshalInspectable<object>.DisposeAbiArray(box);

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr device, int __payloadSize, IntPtr payload)
        {
            try
            {
                global::WinRT.ComWrappersSupport.FindObject<global::MelroLia.Devices.MessageBReceivedEvent>(thisPtr).Invoke(global::ABI.MelroLia.Devices.D4XDevice.FromAbi(device), MarshalBlittable<byte>.FromAbiArray((__payloadSize, payload)));
            }
            catch (global::System.Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    }
}
