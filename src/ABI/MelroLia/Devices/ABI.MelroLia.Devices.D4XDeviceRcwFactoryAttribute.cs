/*
 * Supplies the factory that builds a managed D4XDevice around the object reference of an
 * IInspectable passed in by the runtime.
 */
namespace ABI.MelroLia.Devices
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class D4XDeviceRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::MelroLia.Devices.D4XDevice(inspectable.ObjRef);
    }
}
