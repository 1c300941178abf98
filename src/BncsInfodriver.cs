/*
 * Wraps a native infodriver object in a managed class. BncsInfodriver holds a ccInfodriver pointer
 * and forwards each query and command method to a matching Module1 function, casting its enums and
 * unsigned numbers to the native types. The private ...Received methods turn ANSI string pointers
 * into managed strings and pass them, together with the numeric arguments, to handler lists kept
 * behind the public events. Helper classes in msclr.interop pair a native buffer or an unmanaged
 * UTF-16 copy of a string with IDisposable, and marshal_context disposes whatever objects are in
 * its list. NativeVector provides copy and destroy steps for a 24-byte native struct, and
 * ModuleUninitializer keeps a stack of handlers that it runs when the application domain unloads
 * or the process exits.
 */
namespace msclr.interop
{
    /// <summary>
    /// Shared base of the two holder classes below; it carries no instance state, only the static
    /// flag.
    /// </summary>
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        /// <summary>
        /// Static, so a single value is shared by every subclass; it is set to true when the type
        /// is initialised.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    /// <summary>
    /// Disposes the objects collected in _clean_up_list; the list is internal and the class itself
    /// has no method that adds to it.
    /// </summary>
    internal class marshal_context
        : System.IDisposable
    {
        internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<object>();
        public marshal_context()
        {
        }

        /// <summary>
        /// Walks the list front to back and disposes each entry that implements IDisposable; other
        /// entries, and null entries, are skipped because the as cast yields null for them. Entries
        /// remain in the list afterwards.
        /// </summary>
        private void CleanUp()
        {
            System.IDisposable disposable;
            System.Collections.Generic.LinkedList<object>.Enumerator enumerator;
            enumerator = _clean_up_list.GetEnumerator();
            // The MoveNext before the do loop makes an empty list a no-op; after that, the
            // do-while visits each remaining element once.
            if (enumerator.MoveNext())
            {
                do
                {
                    disposable = enumerator.Current as System.IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }
        }

        /// <summary>
        /// Only the disposing path cleans up. Called with false, as a finalizer would call it, it
        /// does nothing, because the listed managed objects may already have been finalized by
        /// then.
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }

            return;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Owns a native sbyte buffer in _ptr and releases it through Module1.free when it is disposed.
    /// </summary>
    internal class NativeHandleHolder
        : context_node_base, System.IDisposable
    {
        /// <summary>
        /// Pointer that every release path passes to Module1.free.
        /// </summary>
        private unsafe sbyte* _ptr;
        private unsafe void Release()
        {
            Module1.free(_ptr);
        }

        private unsafe void ReleaseOnFinalize()
        {
            Module1.free(_ptr);
        }

        /// <summary>
        /// The explicit path and the finalizer path both end in Module1.free on the same pointer.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Calls Module1.free directly instead of going through Release; both make the same
                // call.
                Module1.free(_ptr);
            }
            else
            {
                // Reached only when Dispose(bool) is called with false; the class declares no
                // finalizer.
                ReleaseOnFinalize();
            }

            return;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Copies a managed string into unmanaged memory as UTF-16 and writes a char pointer to that
    /// copy into the caller's slot, so the caller can hand it to native code until Dispose frees
    /// the memory.
    /// </summary>
    internal class UnicodeStringPointer
        : context_node_base, System.IDisposable
    {
        private nint ip;
        public unsafe UnicodeStringPointer(char** _to_object, string _from_object)
        {
            // StringToHGlobalUni allocates from the same heap that FreeHGlobal releases, which
            // makes FreeString the matching free. For a null string it returns zero.
            ip = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)ip;
        }

        private void FreeOnFinalize()
        {
            FreeString();
        }

        private void FreeString()
        {
            // The zero check turns the free into a no-op when the source string was null, because
            // no memory was allocated in that case.
            if (ip != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ip);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the same buffer. Unlike the objects in marshal_context, this
            // memory is unmanaged, so releasing it on the non-disposing path is also valid.
            if (disposing)
            {
                FreeString();
            }
            else
            {
                FreeString();
            }

            return;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
namespace BncsInfodriverLibrary
{
    /// <summary>
    /// Cast by value to cc.driverState in setDriverState, so the numbers 1 and 2 cross the
    /// boundary, not the names.
    /// </summary>
    public enum eDriverState
        : int
    {
        ok = 1,
        fail = 2,
    }

    /// <summary>
    /// Cast by value to cc.ipcType in every connect overload.
    /// </summary>
    public enum eIpcType
        : int
    {
        /// <summary>
        /// connect(uint) defaults to evledex, not none.
        /// </summary>
        none = 0,
        wm = 1,
        evledex = 2,
    }

    public enum eRedundancyMode
        : int
    {
        singleControllerCapable = 1,
        multipleControllerCapable = 2,
    }

    /// <summary>
    /// Crosses the boundary in both directions by numeric cast: setRedundancyState casts to
    /// cc.redundancyState, while redundancyState() and RedundancyStateReceived cast back. A native
    /// value outside 0 to 2 would pass through as an unnamed eRedundancyState.
    /// </summary>
    public enum eRedundancyState
        : int
    {
        unknown = 0,
        rx = 1,
        tx = 2,
    }

    public partial class BncsInfodriver
        : System.IDisposable
    {
        /// <summary>
        /// Handler shape for client messages; by the time it is called, ClientMessageReceived has
        /// already converted the three strings from ANSI pointers.
        /// </summary>
        public delegate void ClientMessageDelegate(uint ws, uint device, string message, string handle, string reference);

        /// <summary>
        /// Same parameters as ClientMessageReceived, with the text still held as raw pointers.
        /// </summary>
        public delegate void ClientMessageDelegateUnmanaged(uint ws, uint device, nint message, nint handle, nint reference);

        public delegate void ConnectedDelegate(uint device);

        public delegate void DisconnectedDelegate(uint device);

        public delegate void RedundancyStateDelegate(uint device, eRedundancyState state);

        /// <summary>
        /// Mirrors RedundancyStateReceived, taking the native enum before it is cast to
        /// eRedundancyState.
        /// </summary>
        public delegate void RedundancyStateDelegateUnmanaged(uint device, cc.redundancyState state);

        public delegate void SlotRequestDelegate(uint device, uint index, string value);

        /// <summary>
        /// Mirrors SlotRequestReceived, with the value still held as a raw ANSI pointer.
        /// </summary>
        public delegate void SlotRequestDelegateUnmanaged(uint device, uint index, nint value);

        /// <summary>
        /// Native object passed as the first argument to every Module1 call in this class.
        /// </summary>
        private unsafe ccInfodriver* bncsInfodriverPointer;
        private unsafe unmanagedCallbacks* callbacks;
        /// <summary>
        /// One GCHandle for each of the five callback kinds, matching the five ...Received methods.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle connectedDelegate;
        private System.Runtime.InteropServices.GCHandle disconnectedDelegate;
        private System.Runtime.InteropServices.GCHandle slotRequestDelegate;
        private System.Runtime.InteropServices.GCHandle clientMessageDelegate;
        private System.Runtime.InteropServices.GCHandle redundancyStateDelegate;
        /// <summary>
        /// Multicast lists behind the public events; they are null while no handler is attached.
        /// </summary>
        private ConnectedDelegate connectedHandlers;
        private DisconnectedDelegate disconnectedHandlers;
        private SlotRequestDelegate slotRequestHandlers;
        private ClientMessageDelegate clientMessageHandlers;
        private RedundancyStateDelegate redundancyStateHandlers;
        private void ConnectedReceived(uint device)
        {
            // The list is copied into a local once before the null check, so a remove on another
            // thread between the check and the call cannot make the call run on null.
            ConnectedDelegate handler;
            handler = connectedHandlers;
            if (handler != null)
            {
                handler(device);
            }
        }

        private void DisconnectedReceived(uint device)
        {
            DisconnectedDelegate handler;
            handler = disconnectedHandlers;
            if (handler != null)
            {
                handler(device);
            }
        }

        private void SlotRequestReceived(uint device, uint slot, nint value)
        {
            SlotRequestDelegate handler;
            string text;
            // The pointer is converted before the handler list is read, so the ANSI read happens
            // even when no handler is attached; a zero pointer gives a null string.
            text = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(value);
            handler = slotRequestHandlers;
            if (handler != null)
            {
                handler(device, slot, text);
            }
        }

        private void ClientMessageReceived(uint ws, uint device, nint message, nint handle, nint reference)
        {
            ClientMessageDelegate handler;
            string handleText;
            string referenceText;
            // Each of the three pointers is read as a NUL-terminated ANSI string; any of them that
            // is zero arrives at the handlers as null.
            string messageText = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(message);
            handleText = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(handle);
            referenceText = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(reference);
            handler = clientMessageHandlers;
            if (handler != null)
            {
                handler(ws, device, messageText, handleText, referenceText);
            }
        }

        private void RedundancyStateReceived(uint device, cc.redundancyState state)
        {
            RedundancyStateDelegate handler;
            handler = redundancyStateHandlers;
            if (handler != null)
            {
                // Cast by numeric value, so the names match only while the two enums use the same
                // numbers.
                handler(device, (eRedundancyState)state);
            }
        }

        /// <summary>
        /// Accessors marked Synchronized lock on the instance, so concurrent add and remove calls
        /// cannot lose a handler. Removing a handler that is not in the list leaves the list
        /// unchanged.
        /// </summary>
        public event ConnectedDelegate ConnectedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                connectedHandlers = (ConnectedDelegate)System.Delegate.Combine(connectedHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                connectedHandlers = (ConnectedDelegate)System.Delegate.Remove(connectedHandlers, value);
            }
        }

        /// <summary>
        /// Lets derived classes fire the event through the same copy-then-check pattern used by
        /// ConnectedReceived.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_ConnectedEvent(uint device)
        {
            ConnectedDelegate handler;
            handler = connectedHandlers;
            if (handler != null)
            {
                handler(device);
            }
        }

        public event DisconnectedDelegate DisconnectedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                disconnectedHandlers = (DisconnectedDelegate)System.Delegate.Combine(disconnectedHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                disconnectedHandlers = (DisconnectedDelegate)System.Delegate.Remove(disconnectedHandlers, value);
            }
        }

        /// <summary>
        /// Derived-class entry point that runs the same copy-then-check sequence as
        /// DisconnectedReceived.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_DisconnectedEvent(uint device)
        {
            DisconnectedDelegate handler;
            handler = disconnectedHandlers;
            if (handler != null)
            {
                handler(device);
            }
        }

        public event SlotRequestDelegate SlotRequestEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                slotRequestHandlers = (SlotRequestDelegate)System.Delegate.Combine(slotRequestHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                slotRequestHandlers = (SlotRequestDelegate)System.Delegate.Remove(slotRequestHandlers, value);
            }
        }

        /// <summary>
        /// Fires with a string that is already managed, unlike SlotRequestReceived, which still has
        /// to convert its pointer.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_SlotRequestEvent(uint device, uint index, string value)
        {
            SlotRequestDelegate handler;
            handler = slotRequestHandlers;
            if (handler != null)
            {
                handler(device, index, value);
            }
        }

        public event ClientMessageDelegate ClientMessageEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                clientMessageHandlers = (ClientMessageDelegate)System.Delegate.Combine(clientMessageHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                clientMessageHandlers = (ClientMessageDelegate)System.Delegate.Remove(clientMessageHandlers, value);
            }
        }

        /// <summary>
        /// Takes strings that are already converted, so it skips the three ANSI reads that
        /// ClientMessageReceived does.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_ClientMessageEvent(uint ws, uint device, string message, string handle, string reference)
        {
            ClientMessageDelegate handler;
            handler = clientMessageHandlers;
            if (handler != null)
            {
                handler(ws, device, message, handle, reference);
            }
        }

        public event RedundancyStateDelegate RedundancyStateEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                redundancyStateHandlers = (RedundancyStateDelegate)System.Delegate.Combine(redundancyStateHandlers, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                redundancyStateHandlers = (RedundancyStateDelegate)System.Delegate.Remove(redundancyStateHandlers, value);
            }
        }

        /// <summary>
        /// Takes an eRedundancyState directly, so no cast from the native enum is needed here.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_RedundancyStateEvent(uint device, eRedundancyState state)
        {
            RedundancyStateDelegate handler;
            handler = redundancyStateHandlers;
            if (handler != null)
            {
                handler(device, state);
            }
        }

        /// <summary>
        /// Passes through whatever Module1.version reports for the native object.
        /// </summary>
        public unsafe int version()
        {
            return Module1.version(bncsInfodriverPointer);
        }

        /// <summary>
        /// device is cast from uint to int, so in an unchecked context 2147483648 arrives as
        /// -2147483648. The U1 return marshalling makes the bool a single byte.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool connect(uint device, eIpcType ipc, int ipcOptions)
        {
            return Module1.connect(bncsInfodriverPointer, (int)device, (cc.ipcType)ipc, ipcOptions);
        }

        /// <summary>
        /// Same call as the three-argument overload with ipcOptions fixed at 0.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool connect(uint device, eIpcType ipc)
        {
            return Module1.connect(bncsInfodriverPointer, (int)device, (cc.ipcType)ipc, 0);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool connect(uint device)
        {
            // This overload uses evledex IPC with 0 for ipcOptions.
            return Module1.connect(bncsInfodriverPointer, (int)device, (cc.ipcType)eIpcType.evledex, 0);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool disconnect()
        {
            return Module1.disconnect(bncsInfodriverPointer);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool isConnected()
        {
            return Module1.isConnected(bncsInfodriverPointer);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool sendSlotRange(uint start, uint end)
        {
            // Both bounds are cast to int in the same way as device in connect, so values above
            // int.MaxValue wrap to negative numbers.
            return Module1.sendSlotRange(bncsInfodriverPointer, (int)start, (int)end);
        }

        public unsafe void setRedundancyState(eRedundancyState state, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool force)
        {
            // The state is cast by value to cc.redundancyState, and force is passed unchanged as a
            // one-byte bool.
            Module1.setRedundancyState(bncsInfodriverPointer, (cc.redundancyState)state, force);
        }

        public unsafe void setDriverState(eDriverState state, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool doNow, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool force)
        {
            // doNow and force are both marshalled as one-byte bools and passed straight through.
            Module1.setDriverState(bncsInfodriverPointer, (cc.driverState)state, doNow, force);
        }

        public unsafe eRedundancyState redundancyState()
        {
            return (eRedundancyState)Module1.redundancyState(bncsInfodriverPointer);
        }

        public unsafe int setRedundancyMaster(uint device)
        {
            // device wraps to a negative int above int.MaxValue; the int result from Module1 is
            // returned unchanged.
            return Module1.setRedundancyMaster(bncsInfodriverPointer, (int)device);
        }

        public unsafe void setCloseHostOnExit([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool close)
        {
            Module1.setCloseHostOnExit(bncsInfodriverPointer, close);
        }

        public unsafe void resetCounters()
        {
            Module1.resetCounters(bncsInfodriverPointer);
        }

        public unsafe void sendBufferedRevertives()
        {
            Module1.sendBufferedRevertives(bncsInfodriverPointer);
        }

        /// <summary>
        /// Like the other three limit queries, each call goes to native code with no caching on the
        /// managed side.
        /// </summary>
        public unsafe uint maxDevices()
        {
            return Module1.maxDevices(bncsInfodriverPointer);
        }

        public unsafe uint maxSources()
        {
            return Module1.maxSources(bncsInfodriverPointer);
        }

        public unsafe uint maxIndexes()
        {
            return Module1.maxIndexes(bncsInfodriverPointer);
        }

        public unsafe uint maxDatabases()
        {
            return Module1.maxDatabases(bncsInfodriverPointer);
        }

        /// <summary>
        /// Native teardown through destroy runs only on an explicit Dispose. Because there is no
        /// finalizer, an instance that is never disposed does not run destroy from here.
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                destroy();
            }

            return;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
namespace std
{
    /// <summary>
    /// Opaque 24-byte block laid out for native code; nothing reads its contents as named fields,
    /// only through byte offsets and Module1 calls.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 24)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct NativeVector
    {
        [System.Runtime.CompilerServices.SpecialName()]
        public static unsafe void CopyConstruct(NativeVector* _dest, NativeVector* _source)
        {
            *(int*)((nint)_dest + 16) = 0;
            *(int*)((nint)_dest + 20) = 0;
            // The two ints at offsets 16 and 20 are zeroed first, so reset sees cleared values in
            // those places rather than whatever memory _dest held before.
            Module1.reset(_dest, false, 0u);
            // The count uint.MaxValue asks assign to copy from offset 0 to the end of the source, not
            // a fixed number of elements.
            Module1.assign(_dest, _source, 0u, uint.MaxValue);
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public static unsafe void Destruct(NativeVector* _this)
        {
            // Destruct passes true to reset where CopyConstruct passes false, so the flag selects
            // release on teardown versus setup on construction.
            Module1.reset(_this, true, 0u);
        }
    }
}
namespace CrtImplementationDetails
{
    /// <summary>
    /// Stack of EventHandler callbacks that are run when the application domain unloads or the
    /// process exits; the single instance is created in the static constructor.
    /// </summary>
    internal class ModuleUninitializer
        : System.Collections.Stack
    {
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(System.EventHandler handler)
        {
            // Used with Monitor.Enter(ref) so the finally block calls Exit only if the lock was
            // actually acquired, even when an exception interrupts Enter.
            bool lockTaken;
            lockTaken = false;
            {
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                    System.Threading.Monitor.Enter(@lock, ref lockTaken);
                    // PrepareDelegate prepares the handler in advance, so it can run during unload
                    // without needing compilation work at that point.
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
                    // Because the handlers are pushed onto a Stack, they run in reverse order of
                    // registration, the last one added running first.
                    this.Push(handler);
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(@lock);
                    }
                }
            }

            return;
        }

        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock object is created here, before any AddHandler call can use it.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            System.EventHandler handler;
            handler = new System.EventHandler(SingletonDomainUnload);
            // One handler is attached to both events, so unloading a non-default domain and ending
            // the process each trigger the same walk.
            System.AppDomain.CurrentDomain.DomainUnload += handler;
            System.AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [System.Runtime.ConstrainedExecution.PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(object source, System.EventArgs arguments)
        {
            System.Collections.IEnumerator enumerator;
            System.IDisposable disposable;
            bool lockTaken;
            lockTaken = false;
            {
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                    // Holding the lock while iterating stops AddHandler from pushing during the
                    // walk, which would invalidate the Stack enumerator.
                    System.Threading.Monitor.Enter(@lock, ref lockTaken);
                    enumerator = this.GetEnumerator();
                    try
                    {
                        // An exception from one handler ends the loop, so the handlers below it on
                        // the stack do not run; the finally blocks still dispose the enumerator
                        // and release the lock.
                        while (enumerator.MoveNext())
                        {
                            ((System.EventHandler)enumerator.Current).Invoke(source, arguments);
                        }

                    }
                    finally
                    {
                        // The as cast means that an enumerator which is not IDisposable is simply
                        // skipped.
                        disposable = enumerator as System.IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }

                    }

                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(@lock);
                    }
                }
            }

            return;
        }
    }

    /// <summary>
    /// Serializable, with the standard serialization constructor, so instances can be marshalled
    /// across application domain boundaries.
    /// </summary>
    [System.Serializable]
    internal class OpenMPWithMultipleAppdomainsException
        : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
            : base()
        {
        }
    }
}
