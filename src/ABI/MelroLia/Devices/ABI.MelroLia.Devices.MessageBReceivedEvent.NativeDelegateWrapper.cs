/*
 * Bridges the MessageBReceivedEvent delegate between native and managed code.
 * NativeDelegateWrapper holds a reference to a native delegate and exposes it through
 * IWinRTObject, creating its two dictionaries only on first use.
 * MessageBReceivedEventWinRTTypeDetails gives ComWrappers the IID and vtable it needs to expose a
 * managed delegate of this type. MessageBEventSource passes native add and remove function
 * pointers to its base class and marshals each handler through CreateMarshaler2. Its state object
 * hands out one invoke delegate that forwards each raised event to whatever handler is registered
 * at that moment.
 */
using WinRT;
using WinRT.Interop;

namespace ABI.MelroLia.Devices
{
    public static partial class MessageBReceivedEvent
    {
        private sealed partial class NativeDelegateWrapper : global::WinRT.IWinRTObject, global::System.Runtime.InteropServices.IDynamicInterfaceCastable, global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
        {
            public NativeDelegateWrapper(global::WinRT.ObjectReference<global::WinRT.Interop.IUnknownVftbl> nativeDelegate)
            {
                // This reference is what IWinRTObject.NativeObject returns, so queries made
                // through the wrapper reach this native delegate.
                _nativeDelegate = nativeDelegate;
            }

            global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _nativeDelegate;

            bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;

            private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache()
            {
                // CompareExchange stores the new dictionary only while the field is still null, so
                // racing first callers share one instance. Returning the field rather than the new
                // object is what makes that hold.
                _ = global::System.Threading.Interlocked.CompareExchange(ref _queryInterfaceCache, new(), null);
                return _queryInterfaceCache;
            }
            /// <summary>
            /// Once the field is set, it is returned directly with no allocation.
            /// </summary>
            global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache => _queryInterfaceCache ?? MakeQueryInterfaceCache();

            private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData()
            {
                _ = global::System.Threading.Interlocked.CompareExchange(ref _additionalTypeData, new(), null);
                return _additionalTypeData;
            }
            global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData => _additionalTypeData ?? MakeAdditionalTypeData();
        }
    }

    internal sealed class MessageBReceivedEventWinRTTypeDetails : global::WinRT.DelegateTypeDetails<global::MelroLia.Devices.MessageBReceivedEvent>
    {
        public override global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry GetDelegateInterface()
        {
            // Pairs the delegate's IID with the vtable that routes native calls to the managed
            // delegate.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.MelroLia.Devices.MessageBReceivedEvent.IID, Vtable = global::ABI.MelroLia.Devices.MessageBReceivedEvent.AbiToProjectionVftablePtr };
        }
    }
}

namespace AbiCollections
{
    /// <summary>Event source to support subscribing to WinRT events.</summary>
    /// <remarks>This class is used to add and remove event handlers to an event and is meant for internal use by the generated code.</remarks>
    internal sealed unsafe class MessageBEventSource : global::ABI.WinRT.Interop.EventSource<global::MelroLia.Devices.MessageBReceivedEvent>
    {
        /// <summary>
        /// The add pointer takes the native object, the handler pointer and a token out-pointer,
        /// and returns an HRESULT. The remove pointer takes the object and that token.
        /// </summary>
        internal MessageBEventSource(global::WinRT.IObjectReference obj, delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, global::WinRT.EventRegistrationToken*, int> addHandler, delegate* unmanaged[Stdcall]<global::System.IntPtr, global::WinRT.EventRegistrationToken, int> removeHandler, int index) : base(obj, addHandler, removeHandler, index)
        {
        }

        /// <summary>
        /// Turns a managed handler into the native reference given to the add function.
        /// </summary>
        protected override global::WinRT.ObjectReferenceValue CreateMarshaler(global::MelroLia.Devices.MessageBReceivedEvent __d) => global::ABI.MelroLia.Devices.MessageBReceivedEvent.CreateMarshaler2(__d);

        /// <summary>
        /// The state is keyed on the source's raw native pointer and index.
        /// </summary>
        protected override global::ABI.WinRT.Interop.EventSourceState<global::MelroLia.Devices.MessageBReceivedEvent> CreateEventSourceState() => new MessageBEventSourceState(ObjectReference.ThisPtr, Index);

        [global::WinRT.WinRTExposedType]
        private sealed class MessageBEventSourceState : global::ABI.WinRT.Interop.EventSourceState<global::MelroLia.Devices.MessageBReceivedEvent>
        {
            public MessageBEventSourceState(global::System.IntPtr obj, int index) : base(obj, index)
            {
            }

            protected override global::MelroLia.Devices.MessageBReceivedEvent GetEventInvoke()
            {
                // The returned delegate reads TargetDelegate afresh on every call, so it sees
                // handlers added or removed later.
                return __handle;
            }

            void __handle(global::MelroLia.Devices.D4XDevice device, byte[] message)
            {
                // Copying to a local stops a concurrent removal between the check and the call
                // from causing a null invocation.
                var handler = TargetDelegate;
                if (handler == null)
                {
                    // With no handler registered, the event is dropped silently.
                    return;
                }
                handler(device, message);
            }
        }
    }
}
