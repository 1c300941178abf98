/// <summary>
/// The native table of the five callbacks that the native driver calls, one function pointer each,
/// in the order of the wrapper's delegates.
/// </summary>
internal unsafe struct unmanagedCallbacks
{
    public delegate* unmanaged<uint, void> connected;
    public delegate* unmanaged<uint, void> disconnected;
    public delegate* unmanaged<uint, uint, nint, void> slotRequest;
    public delegate* unmanaged<uint, uint, nint, nint, nint, void> clientMessage;
    public delegate* unmanaged<uint, cc.redundancyState, void> redundancyState;
}

namespace BncsInfodriverLibrary
{
    public partial class BncsInfodriver
    {
        /// <summary>
        /// Each callback is a delegate on its Received method, kept alive by its GCHandle field
        /// until destroy, and handed to the native driver as a function pointer in the callback table.
        /// </summary>
        public unsafe BncsInfodriver()
        {
            callbacks = (unmanagedCallbacks*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(unmanagedCallbacks));
            callbacks->connected = (delegate* unmanaged<uint, void>)keep(new ConnectedDelegate(ConnectedReceived), ref connectedDelegate);
            callbacks->disconnected = (delegate* unmanaged<uint, void>)keep(new DisconnectedDelegate(DisconnectedReceived), ref disconnectedDelegate);
            callbacks->slotRequest = (delegate* unmanaged<uint, uint, nint, void>)keep(new SlotRequestDelegateUnmanaged(SlotRequestReceived), ref slotRequestDelegate);
            callbacks->clientMessage = (delegate* unmanaged<uint, uint, nint, nint, nint, void>)keep(new ClientMessageDelegateUnmanaged(ClientMessageReceived), ref clientMessageDelegate);
            callbacks->redundancyState = (delegate* unmanaged<uint, cc.redundancyState, void>)keep(new RedundancyStateDelegateUnmanaged(RedundancyStateReceived), ref redundancyStateDelegate);
            bncsInfodriverPointer = Module1.newInfodriver(callbacks);
        }

        private static nint keep(System.Delegate callback, ref System.Runtime.InteropServices.GCHandle handle)
        {
            handle = System.Runtime.InteropServices.GCHandle.Alloc(callback);
            return System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(callback);
        }

        /// <summary>
        /// Deleting the native driver disconnects it, with its callbacks still live; only then are
        /// the callback table and the delegates' handles freed.
        /// </summary>
        private unsafe void destroy()
        {
            Module1.deleteInfodriver(bncsInfodriverPointer);
            Module1.free(callbacks);
            connectedDelegate.Free();
            disconnectedDelegate.Free();
            slotRequestDelegate.Free();
            clientMessageDelegate.Free();
            redundancyStateDelegate.Free();
        }
    }
}
