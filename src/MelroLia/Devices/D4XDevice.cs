/*
 * Projects a native device object as a managed class. The constructor queries the given reference
 * for the device interface and keeps it in _inner. Device methods, properties and MessageBReceived
 * forward through _inner to ABI helpers. Game-controller and battery members instead use interface
 * references that are queried from the same native object on first use. Static members go through
 * a cached activation-factory reference that is fetched again when the calling context changes.
 * Equality and hashing compare native pointers, and ICustomQueryInterface passes interface
 * requests other than IInspectable to the native object.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using WinRT;
using WinRT.Interop;

namespace MelroLia.Devices;

[global::WinRT.WindowsRuntimeType("MelroLia.Devices")]
[global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.MelroLia.Devices.D4XDevice))]
[ABI.MelroLia.Devices.D4XDeviceRcwFactory]
[global::WinRT.ProjectedRuntimeClass(typeof(global::MelroLia.Devices.ID4XDevice))]
[global::Windows.Foundation.Metadata.ContractVersion(typeof(D4XDeviceContract), 65536u)]
public sealed partial class D4XDevice : global::Windows.Gaming.Input.IGameController, global::Windows.Gaming.Input.IGameControllerBatteryInfo, global::System.Runtime.InteropServices.ICustomQueryInterface, IWinRTObject, IDynamicInterfaceCastable, IUnmanagedVirtualMethodTableProvider
{
    internal D4XDevice(global::WinRT.IObjectReference objRef)
    {
        // Every device-specific member and the equality checks go through this device-interface
        // reference.
        _inner = objRef.As(global::ABI.MelroLia.Devices.ID4XDeviceMethods.IID);
    }

    /// <summary>
    /// Native interface pointer that ==, Equals and GetHashCode compare.
    /// </summary>
    private global::System.IntPtr ThisPtr => _inner is not null
        ? _inner.ThisPtr
        : ((IWinRTObject)this).NativeObject.ThisPtr;

    private global::WinRT.IObjectReference _objRef_global__MelroLia_Devices_ID4XDevice => _inner;
    private global::WinRT.IObjectReference Make___objRef_global__Windows_Gaming_Input_IGameController()
    {
        // Queries the native object for IGameController. CompareExchange keeps whichever reference
        // is stored first, so racing threads share it and a losing thread's reference is
        // discarded.
        global::System.Threading.Interlocked.CompareExchange(ref ___objRef_global__Windows_Gaming_Input_IGameController, ((IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(
           global::ABI.Windows.Gaming.Input.IGameControllerMethods.IID), null);
        return ___objRef_global__Windows_Gaming_Input_IGameController;
    }
    /// <summary>
    /// Later reads return the stored reference without another query.
    /// </summary>
    private global::WinRT.IObjectReference _objRef_global__Windows_Gaming_Input_IGameController => ___objRef_global__Windows_Gaming_Input_IGameController ?? Make___objRef_global__Windows_Gaming_Input_IGameController();
    private global::WinRT.IObjectReference Make___objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo()
    {
        // Same lazy query for the battery-info interface, used only by TryGetBatteryReport.
        global::System.Threading.Interlocked.CompareExchange(ref ___objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo, ((IWinRTObject)this).NativeObject.As<global::WinRT.Interop.IUnknownVftbl>(
           global::ABI.Windows.Gaming.Input.IGameControllerBatteryInfoMethods.IID), null);
        return ___objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo;
    }
    private global::WinRT.IObjectReference _objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo => ___objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo ?? Make___objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo();

    public static I As<I>()
    {
        // Fetches the activation factory by class name on every call and casts it to I; nothing
        // here is cached.
        return global::WinRT.ActivationFactory.Get("MelroLia.Devices.D4XDevice").AsInterface<I>();
    }

    private static global::WinRT.IObjectReference _objRef_global__MelroLia_Devices_ID4XDeviceStatics
    {
        get
        {
            var objRef = ___objRef_global__MelroLia_Devices_ID4XDeviceStatics;
            // The cached factory is reused only in the context that obtained it. On first use or
            // from another context, a new factory is fetched for the statics IID and replaces the
            // cache by plain assignment, so the last writer wins.
            if (!(objRef is null) && objRef.IsInCurrentContext)
            {
                return objRef;
            }

            return ___objRef_global__MelroLia_Devices_ID4XDeviceStatics = global::WinRT.ActivationFactory.Get("MelroLia.Devices.D4XDevice", global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.IID);
        }
    }
    public static global::MelroLia.Devices.D4XDevice FromGameController(global::Windows.Gaming.Input.IGameController gameController)
    {
        return global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.FromGameController(_objRef_global__MelroLia_Devices_ID4XDeviceStatics, gameController);
    }
    public static event global::System.EventHandler<global::MelroLia.Devices.D4XDevice> D4XDeviceAdded
    {
        // Add and remove each fetch the event source again, passing the statics reference as both
        // arguments.
        add => global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.Get_D4XDeviceAdded2(_objRef_global__MelroLia_Devices_ID4XDeviceStatics, _objRef_global__MelroLia_Devices_ID4XDeviceStatics).Subscribe(value);
        remove => global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.Get_D4XDeviceAdded2(_objRef_global__MelroLia_Devices_ID4XDeviceStatics, _objRef_global__MelroLia_Devices_ID4XDeviceStatics).Unsubscribe(value);
    }
    public static event global::System.EventHandler<global::MelroLia.Devices.D4XDevice> D4XDeviceRemoved
    {
        add => global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.Get_D4XDeviceRemoved2(_objRef_global__MelroLia_Devices_ID4XDeviceStatics, _objRef_global__MelroLia_Devices_ID4XDeviceStatics).Subscribe(value);
        remove => global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.Get_D4XDeviceRemoved2(_objRef_global__MelroLia_Devices_ID4XDeviceStatics, _objRef_global__MelroLia_Devices_ID4XDeviceStatics).Unsubscribe(value);
    }
    public static global::System.Collections.Generic.IReadOnlyList<global::MelroLia.Devices.D4XDevice> D4XDevices
    {
        // Each read asks the native factory for the list; nothing is cached.
        get => global::ABI.MelroLia.Devices.ID4XDeviceStaticsMethods.get_D4XDevices(_objRef_global__MelroLia_Devices_ID4XDeviceStatics);
    }
    /// <summary>
    /// A zero pointer yields null; any other pointer is handed to MarshalInspectable for a managed
    /// D4XDevice.
    /// </summary>
    public static global::MelroLia.Devices.D4XDevice FromAbi(global::System.IntPtr thisPtr) => thisPtr == global::System.IntPtr.Zero ? null : global::WinRT.MarshalInspectable<global::MelroLia.Devices.D4XDevice>.FromAbi(thisPtr);

    /// <summary>
    /// Compares native pointers and treats a null side as zero. Two nulls are equal, null never
    /// equals a device, and two distinct wrappers over the same interface pointer are equal.
    /// </summary>
    public static bool operator ==(D4XDevice x, D4XDevice y) => (x?.ThisPtr ?? global::System.IntPtr.Zero) == (y?.ThisPtr ?? global::System.IntPtr.Zero);
    public static bool operator !=(D4XDevice x, D4XDevice y) => !(x == y);
    public bool Equals(D4XDevice other) => this == other;
    public override bool Equals(object obj) => obj is D4XDevice that && this == that;
    /// <summary>
    /// Hashes the same pointer that == compares, so equal devices hash alike.
    /// </summary>
    public override int GetHashCode() => ThisPtr.GetHashCode();

    bool IWinRTObject.HasUnwrappableNativeObject => true;

    /// <summary>
    /// The other interface references, and the custom query below, are all queried from this
    /// device-interface reference.
    /// </summary>
    IObjectReference IWinRTObject.NativeObject=> _inner;

    private ConcurrentDictionary<RuntimeTypeHandle, IObjectReference> MakeQueryInterfaceCache()
    {
        // Same first-use creation as the interface references; only one dictionary survives a
        // race.
        _ = global::System.Threading.Interlocked.CompareExchange(ref _queryInterfaceCache, new(), null);
        return _queryInterfaceCache;
    }
    ConcurrentDictionary<RuntimeTypeHandle, IObjectReference> IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();

    private ConcurrentDictionary<RuntimeTypeHandle, object> MakeAdditionalTypeData()
    {
        _ = global::System.Threading.Interlocked.CompareExchange(ref _additionalTypeData, new(), null);
        return _additionalTypeData;
    }
    ConcurrentDictionary<RuntimeTypeHandle, object> IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();

    /// <summary>
    /// Each device method passes the device-interface reference and its arguments straight to the
    /// matching ABI helper.
    /// </summary>
    public void SendMessage(byte[] pData, byte messageId)
    {
        global::ABI.MelroLia.Devices.ID4XDeviceMethods.SendMessage(_objRef_global__MelroLia_Devices_ID4XDevice, pData, messageId);
    }
    public void SendMessageA(byte[] pData)
    {
        global::ABI.MelroLia.Devices.ID4XDeviceMethods.SendMessageA(_objRef_global__MelroLia_Devices_ID4XDevice, pData);
    }
    public void GetMessageB(byte[] pData, out uint dataSize)
    {
        // The caller supplies pData, and the native call sets dataSize.
        global::ABI.MelroLia.Devices.ID4XDeviceMethods.GetMessageB(_objRef_global__MelroLia_Devices_ID4XDevice, pData, out dataSize);
    }
    public void SendReceiveMessageC(global::MelroLia.Devices.MessageCRequest request, out global::MelroLia.Devices.MessageCResponse response)
    {
        global::ABI.MelroLia.Devices.ID4XDeviceMethods.SendReceiveMessageC(_objRef_global__MelroLia_Devices_ID4XDevice, request, out response);
    }
    public event global::MelroLia.Devices.MessageBReceivedEvent MessageBReceived
    {
        // Unlike the static events, this passes the instance itself as the second argument.
        add => global::ABI.MelroLia.Devices.ID4XDeviceMethods.Get_MessageBReceived2(_objRef_global__MelroLia_Devices_ID4XDevice, this).Subscribe(value);
        remove => global::ABI.MelroLia.Devices.ID4XDeviceMethods.Get_MessageBReceived2(_objRef_global__MelroLia_Devices_ID4XDevice, this).Unsubscribe(value);
    }
    [SupportedOSPlatform("Windows10.0.10240.0")]
    public event global::Windows.Foundation.TypedEventHandler<global::Windows.Gaming.Input.IGameController, global::Windows.Gaming.Input.Headset> HeadsetConnected
    {
        // The controller events, Headset, IsWireless and User all use the lazily queried
        // IGameController reference, so whichever is used first triggers that query.
        add => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_HeadsetConnected2(_objRef_global__Windows_Gaming_Input_IGameController, this).Subscribe(value);
        remove => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_HeadsetConnected2(_objRef_global__Windows_Gaming_Input_IGameController, this).Unsubscribe(value);
    }
    [SupportedOSPlatform("Windows10.0.10240.0")]
    public event global::Windows.Foundation.TypedEventHandler<global::Windows.Gaming.Input.IGameController, global::Windows.Gaming.Input.Headset> HeadsetDisconnected
    {
        add => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_HeadsetDisconnected2(_objRef_global__Windows_Gaming_Input_IGameController, this).Subscribe(value);
        remove => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_HeadsetDisconnected2(_objRef_global__Windows_Gaming_Input_IGameController, this).Unsubscribe(value);
    }
    [SupportedOSPlatform("Windows10.0.10240.0")]
    public event global::Windows.Foundation.TypedEventHandler<global::Windows.Gaming.Input.IGameController, global::Windows.System.UserChangedEventArgs> UserChanged
    {
        add => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_UserChanged2(_objRef_global__Windows_Gaming_Input_IGameController, this).Subscribe(value);
        remove => global::ABI.Windows.Gaming.Input.IGameControllerMethods.Get_UserChanged2(_objRef_global__Windows_Gaming_Input_IGameController, this).Unsubscribe(value);
    }
    [SupportedOSPlatform("Windows10.0.15063.0")]
    public global::Windows.Devices.Power.BatteryReport TryGetBatteryReport()
    {
        // The first call triggers the battery-info interface query.
        return global::ABI.Windows.Gaming.Input.IGameControllerBatteryInfoMethods.TryGetBatteryReport(_objRef_global__Windows_Gaming_Input_IGameControllerBatteryInfo);
    }
    public global::Windows.Gaming.Input.Custom.GameControllerVersionInfo FirmwareVersionInfo
    {
        // Each property read makes a native call; no value is cached.
        get => global::ABI.MelroLia.Devices.ID4XDeviceMethods.get_FirmwareVersionInfo(_objRef_global__MelroLia_Devices_ID4XDevice);
    }
    public ushort HardwareProductId
    {
        get => global::ABI.MelroLia.Devices.ID4XDeviceMethods.get_HardwareProductId(_objRef_global__MelroLia_Devices_ID4XDevice);
    }
    public ushort HardwareVendorId
    {
        get => global::ABI.MelroLia.Devices.ID4XDeviceMethods.get_HardwareVendorId(_objRef_global__MelroLia_Devices_ID4XDevice);
    }
    public global::Windows.Gaming.Input.Custom.GameControllerVersionInfo HardwareVersionInfo
    {
        get => global::ABI.MelroLia.Devices.ID4XDeviceMethods.get_HardwareVersionInfo(_objRef_global__MelroLia_Devices_ID4XDevice);
    }

    [SupportedOSPlatform("Windows10.0.10240.0")]
    public global::Windows.Gaming.Input.Headset Headset
    {
        get => global::ABI.Windows.Gaming.Input.IGameControllerMethods.get_Headset(_objRef_global__Windows_Gaming_Input_IGameController);
    }
    public uint InstanceId
    {
        get => global::ABI.MelroLia.Devices.ID4XDeviceMethods.get_InstanceId(_objRef_global__MelroLia_Devices_ID4XDevice);
    }
    [SupportedOSPlatform("Windows10.0.10240.0")]
    public bool IsWireless
    {
        get => global::ABI.Windows.Gaming.Input.IGameControllerMethods.get_IsWireless(_objRef_global__Windows_Gaming_Input_IGameController);
    }
    [SupportedOSPlatform("Windows10.0.10240.0")]
    public global::Windows.System.User User
    {
        get => global::ABI.Windows.Gaming.Input.IGameControllerMethods.get_User(_objRef_global__Windows_Gaming_Input_IGameController);
    }

    private bool IsOverridableInterface(global::System.Guid iid)
    {
        // Always false, so only IInspectable is excluded below.
        return false;
    }

    global::System.Runtime.InteropServices.CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref global::System.Guid iid, out global::System.IntPtr ppv)
    {
        // Cleared first so the early IInspectable return leaves ppv zero.
        ppv = global::System.IntPtr.Zero;
        // IInspectable is left to the runtime's default handling.
        if (IsOverridableInterface(iid) || global::WinRT.Interop.IID.IID_IInspectable == iid)
        {
            return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
        }
        // A non-negative HRESULT means the native object supports iid, so its pointer is returned
        // and the request is Handled. Otherwise NotHandled lets the runtime continue its own
        // lookup.
        if (((IWinRTObject)this).NativeObject.TryAs(iid, out ppv) >= 0)
        {
            return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.Handled;
        }
        return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
    }
}
