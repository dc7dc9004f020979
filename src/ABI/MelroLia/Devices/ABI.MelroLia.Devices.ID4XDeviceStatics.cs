/*
 * Exposes the static D4XDeviceAdded and D4XDeviceRemoved events as lazily built event sources, one
 * per owning object in a weakly keyed table. Each table is created on first use, right after
 * D4XDeviceEventHandlerVtable.IsReady is called, and each source wraps add and remove functions
 * read from the statics object's vtable.
 */
#pragma warning disable 0169 // The field '...' is never used
#pragma warning disable 0649 // Field is never assigned to, and will always have its default value

using System;

namespace ABI.MelroLia.Devices
{
    internal static unsafe partial class ID4XDeviceStaticsMethods
    {
        /// <summary>
        /// Two threads may both build a table here; CompareExchange stores only the first, and
        /// every caller returns whichever table the field then holds.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>> MakeD4XDeviceAddedTable()
        {
            global::App.Controls.D4XDeviceEventHandlerVtable.IsReady();
            _ = System.Threading.Interlocked.CompareExchange(ref _D4XDeviceAdded_, new global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>>(), null);
            return _D4XDeviceAdded_;
        }

        /// <summary>
        /// The field is read first, so a table is built only while it is still null.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>> _D4XDeviceAdded => _D4XDeviceAdded_ ?? MakeD4XDeviceAddedTable();

        /// <summary>
        /// GetValue runs the factory only when _thisObj has no entry, so later calls for that
        /// object get the same source; the weak key does not keep the object alive.
        /// </summary>
        internal static ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>> Get_D4XDeviceAdded2(global::WinRT.IObjectReference _obj, object _thisObj) => _D4XDeviceAdded.GetValue(_thisObj, (key) =>
        {
            IntPtr thisPtr = _obj.ThisPtr;
            // Entry 6 is used as the add function, which writes a registration token, and entry 7
            // as the remove function, which takes that token.
            return new ABI.WinRT.Interop.EventHandlerEventSource<global::MelroLia.Devices.D4XDevice>(_obj, (*(delegate* unmanaged[Stdcall]<IntPtr, IntPtr, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[6], (*(delegate* unmanaged[Stdcall]<IntPtr, global::WinRT.EventRegistrationToken, int>**)thisPtr)[7], 0);
        });

        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>> MakeD4XDeviceRemovedTable()
        {
            global::App.Controls.D4XDeviceEventHandlerVtable.IsReady();
            _ = System.Threading.Interlocked.CompareExchange(ref _D4XDeviceRemoved_, new global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>>(), null);
            return _D4XDeviceRemoved_;
        }

        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>>> _D4XDeviceRemoved => _D4XDeviceRemoved_ ?? MakeD4XDeviceRemovedTable();

        internal static ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::MelroLia.Devices.D4XDevice>> Get_D4XDeviceRemoved2(global::WinRT.IObjectReference _obj, object _thisObj) => _D4XDeviceRemoved.GetValue(_thisObj, (key) =>
        {
            IntPtr thisPtr = _obj.ThisPtr;
            // Same pattern as the added event, but with entries 8 and 9 and a final argument of 1
            // instead of 0.
            return new ABI.WinRT.Interop.EventHandlerEventSource<global::MelroLia.Devices.D4XDevice>(_obj, (*(delegate* unmanaged[Stdcall]<IntPtr, IntPtr, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[8], (*(delegate* unmanaged[Stdcall]<IntPtr, global::WinRT.EventRegistrationToken, int>**)thisPtr)[9], 1);
        });
    }
}
