// A driver program against the stand-in host: dotnet run --project example -- DEVICE SLOT VALUE
// It connects a driver to DEVICE, then, as a client, writes VALUE to SLOT and sends one message.
using BncsInfodriverLibrary;

// uint.Parse throws on a missing, negative or non-numeric argument, so bad input stops the program
// before any driver is made.
uint device = uint.Parse(args[0]);
uint slot = uint.Parse(args[1]);
string value = args[2];

using BncsInfodriver driver = new BncsInfodriver();
System.Console.WriteLine($"version {driver.version()}; max devices {driver.maxDevices()}, sources {driver.maxSources()}, indexes {driver.maxIndexes()}, databases {driver.maxDatabases()}");
driver.ConnectedEvent += connected => System.Console.WriteLine($"connected: device {connected}");
driver.DisconnectedEvent += disconnected => System.Console.WriteLine($"disconnected: device {disconnected}");
driver.RedundancyStateEvent += (on, state) => System.Console.WriteLine($"redundancy: device {on} is {state}");
driver.ClientMessageEvent += (ws, to, message, handle, reference) => System.Console.WriteLine($"client message: ws {ws} to device {to}: \"{message}\" (handle {handle}, reference {reference})");
driver.SlotRequestEvent += (to, index, text) =>
{
    System.Console.WriteLine($"slot request: device {to} slot {index} = \"{text}\"");
    // Answers each slot request with a one-slot revertive. A driver holding tx logs it at once;
    // one on rx holds it until sendBufferedRevertives.
    driver.sendSlotRange(index, index);
};

if (!driver.connect(device))
{
    System.Console.WriteLine($"connect to device {device} refused");
    return 1;
}

// The host runs handlers on this thread before returning, so their lines print here. A slot
// outside 1 to maxIndexes reaches no driver.
cc.host.slotRequest(device, slot, value);
cc.host.clientMessage(1, device, "hello from workstation 1", "handle-1", "reference-1");
driver.setDriverState(eDriverState.ok, true, false);
System.Console.WriteLine("host log:");
foreach (string line in cc.host.log)
{
    System.Console.WriteLine($"  {line}");
}

(uint requests, uint revertives) = cc.host.counters(device);
System.Console.WriteLine($"device {device}: {requests} requests received, {revertives} revertive slots sent");
driver.disconnect();
return 0;
