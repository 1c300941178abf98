// STAND-IN: this file is not the native infodriver library nor the comms host that it talks to
// (Windows native code and a server that can't be had here). It replaces both, in process and in
// the global namespace, with the names that src/ calls, and does plainly what a driver and a host
// do: connect drivers on a device, hand clients' requests to them through their callbacks, log
// what they send, and keep their tx/rx redundancy. Callbacks run at once on the calling thread.

namespace cc
{
    public enum ipcType : int
    {
        none = 0,
        wm = 1,
        evledex = 2,
    }

    public enum redundancyState : int
    {
        unknown = 0,
        rx = 1,
        tx = 2,
    }

    public enum driverState : int
    {
        ok = 1,
        fail = 2,
    }

    /// <summary>
    /// The comms host, one per process: clients reach the drivers connected on a device through it,
    /// and it logs what those drivers send it.
    /// </summary>
    public static unsafe class host
    {
        internal const int version = 431;
        internal const int maxDevices = 999;
        internal const int maxSources = 2048;
        internal const int maxIndexes = 4096;
        internal const int maxDatabases = 10;

        /// <summary>The drivers joined to the host, in the order they connected.</summary>
        internal static readonly System.Collections.Generic.List<nint> drivers = new System.Collections.Generic.List<nint>();

        /// <summary>What the drivers sent the host, a line each, in order.</summary>
        public static readonly System.Collections.Generic.List<string> log = new System.Collections.Generic.List<string>();

        /// <summary>A client writes value to a slot of device; returns how many drivers it reached.</summary>
        public static int slotRequest(uint device, uint index, string value)
        {
            nint[] reached;
            nint text;
            if (index < 1 || index > maxIndexes)
            {
                return 0;
            }

            reached = on((int)device);
            text = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(value);
            foreach (nint driver in reached)
            {
                ((ccInfodriver*)driver)->requests++;
                ((ccInfodriver*)driver)->callbacks->slotRequest(device, index, text);
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(text);
            return reached.Length;
        }

        /// <summary>A client on workstation ws sends a message to device; returns how many drivers it reached.</summary>
        public static int clientMessage(uint ws, uint device, string message, string handle, string reference)
        {
            nint[] reached;
            nint messageText;
            nint handleText;
            nint referenceText;
            reached = on((int)device);
            messageText = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(message);
            handleText = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(handle);
            referenceText = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(reference);
            foreach (nint driver in reached)
            {
                ((ccInfodriver*)driver)->requests++;
                ((ccInfodriver*)driver)->callbacks->clientMessage(ws, device, messageText, handleText, referenceText);
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(messageText);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(handleText);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(referenceText);
            return reached.Length;
        }

        /// <summary>The requests received and revertive slots sent by the drivers on device since their resetCounters.</summary>
        public static (uint requests, uint revertives) counters(uint device)
        {
            uint requests = 0;
            uint revertives = 0;
            foreach (nint driver in on((int)device))
            {
                requests += ((ccInfodriver*)driver)->requests;
                revertives += ((ccInfodriver*)driver)->revertives;
            }

            return (requests, revertives);
        }

        /// <summary>A copy of the drivers connected on device, so that their callbacks may connect or disconnect.</summary>
        internal static nint[] on(int device)
        {
            return drivers.FindAll(driver => ((ccInfodriver*)driver)->device == device).ToArray();
        }

        /// <summary>The lines that driver holds until sendBufferedRevertives.</summary>
        internal static System.Collections.Generic.List<string> buffer(ccInfodriver* driver)
        {
            return (System.Collections.Generic.List<string>)System.Runtime.InteropServices.GCHandle.FromIntPtr(driver->buffered).Target;
        }

        /// <summary>Logs line at once, or holds it in the driver's buffer until sendBufferedRevertives.</summary>
        internal static void send(ccInfodriver* driver, string line, bool hold)
        {
            if (hold)
            {
                buffer(driver).Add(line);
            }
            else
            {
                log.Add(line);
            }
        }
    }
}

/// <summary>The native driver's state. device is 0 while it is not connected.</summary>
internal unsafe struct ccInfodriver
{
    public unmanagedCallbacks* callbacks;
    public int device;
    public cc.redundancyState redundancy;
    public int redundancyMaster;
    public bool closeHostOnExit;
    public cc.driverState driverState;
    public uint requests;
    public uint revertives;
    /// <summary>GCHandle of the List of lines held until sendBufferedRevertives.</summary>
    public nint buffered;
}

internal static unsafe class Module1
{
    internal static ccInfodriver* newInfodriver(unmanagedCallbacks* callbacks)
    {
        ccInfodriver* driver;
        driver = (ccInfodriver*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(ccInfodriver));
        driver->callbacks = callbacks;
        driver->buffered = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(new System.Collections.Generic.List<string>()));
        return driver;
    }

    internal static void deleteInfodriver(ccInfodriver* driver)
    {
        disconnect(driver);
        if (driver->closeHostOnExit)
        {
            cc.host.log.Add("host closed");
            foreach (nint other in cc.host.drivers.ToArray())
            {
                disconnect((ccInfodriver*)other);
            }
        }

        System.Runtime.InteropServices.GCHandle.FromIntPtr(driver->buffered).Free();
        System.Runtime.InteropServices.NativeMemory.Free(driver);
    }

    internal static int version(ccInfodriver* driver)
    {
        return cc.host.version;
    }

    internal static bool connect(ccInfodriver* driver, int device, cc.ipcType ipc, int ipcOptions)
    {
        if (driver->device != 0 || ipc == cc.ipcType.none || device < 1 || device > cc.host.maxDevices)
        {
            return false;
        }

        driver->redundancy = cc.redundancyState.tx;
        foreach (nint other in cc.host.on(device))
        {
            if (((ccInfodriver*)other)->redundancy == cc.redundancyState.tx)
            {
                driver->redundancy = cc.redundancyState.rx;
            }
        }

        driver->device = device;
        cc.host.drivers.Add((nint)driver);
        driver->callbacks->connected((uint)device);
        driver->callbacks->redundancyState((uint)device, driver->redundancy);
        return true;
    }

    internal static bool disconnect(ccInfodriver* driver)
    {
        int device;
        if (driver->device == 0)
        {
            return false;
        }

        device = driver->device;
        cc.host.drivers.Remove((nint)driver);
        driver->device = 0;
        driver->redundancy = cc.redundancyState.unknown;
        driver->callbacks->disconnected((uint)device);
        return true;
    }

    internal static bool isConnected(ccInfodriver* driver)
    {
        return driver->device != 0;
    }

    internal static bool sendSlotRange(ccInfodriver* driver, int start, int end)
    {
        if (driver->device == 0 || start < 1 || start > end || end > cc.host.maxIndexes)
        {
            return false;
        }

        driver->revertives += (uint)(end - start + 1);
        cc.host.send(driver, $"revertives {driver->device} {start}-{end}", driver->redundancy != cc.redundancyState.tx);
        return true;
    }

    internal static void setRedundancyState(ccInfodriver* driver, cc.redundancyState state, bool force)
    {
        if (state == driver->redundancy && !force)
        {
            return;
        }

        driver->redundancy = state;
        driver->callbacks->redundancyState((uint)driver->device, state);
        if (state == cc.redundancyState.tx)
        {
            foreach (nint other in cc.host.on(driver->device))
            {
                if (other != (nint)driver && ((ccInfodriver*)other)->redundancy == cc.redundancyState.tx)
                {
                    setRedundancyState((ccInfodriver*)other, cc.redundancyState.rx, false);
                }
            }
        }
    }

    internal static void setDriverState(ccInfodriver* driver, cc.driverState state, bool doNow, bool force)
    {
        if (state == driver->driverState && !force)
        {
            return;
        }

        driver->driverState = state;
        cc.host.send(driver, $"driver state {driver->device} {state}", !doNow);
    }

    internal static cc.redundancyState redundancyState(ccInfodriver* driver)
    {
        return driver->device == 0 ? cc.redundancyState.unknown : driver->redundancy;
    }

    internal static int setRedundancyMaster(ccInfodriver* driver, int device)
    {
        if (device < 1 || device > cc.host.maxDevices)
        {
            return -1;
        }

        driver->redundancyMaster = device;
        return 0;
    }

    internal static void setCloseHostOnExit(ccInfodriver* driver, bool close)
    {
        driver->closeHostOnExit = close;
    }

    internal static void resetCounters(ccInfodriver* driver)
    {
        driver->requests = 0;
        driver->revertives = 0;
    }

    internal static void sendBufferedRevertives(ccInfodriver* driver)
    {
        cc.host.log.AddRange(cc.host.buffer(driver));
        cc.host.buffer(driver).Clear();
    }

    internal static uint maxDevices(ccInfodriver* driver)
    {
        return cc.host.maxDevices;
    }

    internal static uint maxSources(ccInfodriver* driver)
    {
        return cc.host.maxSources;
    }

    internal static uint maxIndexes(ccInfodriver* driver)
    {
        return cc.host.maxIndexes;
    }

    internal static uint maxDatabases(ccInfodriver* driver)
    {
        return cc.host.maxDatabases;
    }

    /// <summary>Frees a native block.</summary>
    internal static void free(void* block)
    {
        System.Runtime.InteropServices.NativeMemory.Free(block);
    }

    /// <summary>
    /// The 24-byte native string: 16 bytes of characters held in place, or a pointer to them on the
    /// heap once they outgrow that, then the size at 16 and the capacity at 20. When release, frees
    /// a heap buffer; then makes the string empty.
    /// </summary>
    internal static void reset(std.NativeVector* text, bool release, uint unused)
    {
        if (release && *(int*)((nint)text + 20) > 15)
        {
            System.Runtime.InteropServices.NativeMemory.Free(*(void**)text);
        }

        *(int*)((nint)text + 16) = 0;
        *(int*)((nint)text + 20) = 15;
        *(byte*)text = 0;
    }

    /// <summary>Assigns count characters of source from pos to destination; uint.MaxValue copies to the end.</summary>
    internal static void assign(std.NativeVector* destination, std.NativeVector* source, uint pos, uint count)
    {
        int length;
        byte* from;
        byte* to;
        length = (int)System.Math.Min(count, (uint)*(int*)((nint)source + 16) - pos);
        if (length > *(int*)((nint)destination + 20))
        {
            reset(destination, true, 0u);
            *(void**)destination = System.Runtime.InteropServices.NativeMemory.Alloc((nuint)length + 1);
            *(int*)((nint)destination + 20) = length;
        }

        from = *(int*)((nint)source + 20) > 15 ? *(byte**)source : (byte*)source;
        to = *(int*)((nint)destination + 20) > 15 ? *(byte**)destination : (byte*)destination;
        System.Buffer.MemoryCopy(from + pos, to, length + 1, length);
        to[length] = 0;
        *(int*)((nint)destination + 16) = length;
    }
}
