/*
 * Lazily builds one event source per projected object for the MessageBReceived event, keyed weakly
 * on that object. The shared table is created on first access, and each event source wraps native
 * add and remove functions read from the object's vtable.
 */
#pragma warning disable 0169 // The field '...' is never used
#pragma warning disable 0649 // Field is never assigned to, and will always have its default value

using System;

namespace ABI.MelroLia.Devices
{
    internal static unsafe partial class ID4XDeviceMethods
    {
        /// <summary>
        /// Installs a new table only if the field is still null; if threads race, the losing tables
        /// are dropped and every caller returns the one stored.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::MelroLia.Devices.MessageBReceivedEvent>> MakeMessageBReceivedTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _MessageBReceived_, new global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::MelroLia.Devices.MessageBReceivedEvent>>(), null);
            return _MessageBReceived_;
        }

        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::MelroLia.Devices.MessageBReceivedEvent>> _MessageBReceived => _MessageBReceived_ ?? MakeMessageBReceivedTable();

        internal static ABI.WinRT.Interop.EventSource<global::MelroLia.Devices.MessageBReceivedEvent> Get_MessageBReceived2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            // The factory runs only when _thisObj has no entry yet, so repeat calls for the same
            // object share one event source.
            return _MessageBReceived.GetValue(_thisObj, (key) =>
            {
                IntPtr thisPtr = _obj.ThisPtr;
                // Entry 11 of the vtable is used as the add function, which writes a registration
                // token, and entry 12 as the remove function, which takes that token.
                return new global::AbiCollections.MessageBEventSource(_obj, (*(delegate* unmanaged[Stdcall]<IntPtr, IntPtr, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[11], (*(delegate* unmanaged[Stdcall]<IntPtr, global::WinRT.EventRegistrationToken, int>**)thisPtr)[12], 0);
            });
        }
    }
}
