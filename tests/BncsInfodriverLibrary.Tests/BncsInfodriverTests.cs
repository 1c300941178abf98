/*
 * Exercises the BncsInfodriver wrapper against the in-process cc.host and Module1 driver. Most
 * tests connect fresh drivers to a device number of their own, push client traffic through
 * cc.host.slotRequest and clientMessage, and then assert on what handlers recorded, on return
 * values and on cc.host.log. Because host.drivers and host.log are static, tests clear the log
 * after connecting. Drivers are disposed with using or Dispose so that they leave the host's
 * driver list.
 */
using System.Collections.Generic;
using Xunit;

// The stand-in host is process-wide: the tests run one at a time, each on a device of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BncsInfodriverLibrary.Tests
{
    // Handlers run inside native callbacks, where a throw ends the process: they only record what
    // they saw, and the tests assert after the call.
    public class BncsInfodriverTests
    {
        [Fact]
        public void CreatedDriverReadsVersionAndEachLimitFromItsOwnCall()
        {
            using var driver = new BncsInfodriver();
            Assert.True(driver.version() > 0);
            // The four limits are 999, 2048, 4096 and 10, all different, so a set of four shows
            // that no two getters return the same value.
            Assert.Equal(4, new HashSet<uint> { driver.maxDevices(), driver.maxSources(), driver.maxIndexes(), driver.maxDatabases() }.Count);
        }

        [Fact]
        public void ConnectThroughEachOverloadJoinsTheDevice()
        {
            var connected = new List<uint>();
            using var first = new BncsInfodriver();
            using var second = new BncsInfodriver();
            using var third = new BncsInfodriver();
            first.ConnectedEvent += connected.Add;
            second.ConnectedEvent += connected.Add;
            third.ConnectedEvent += connected.Add;
            // Module1.connect ignores the options value and refuses only ipc none, so wm and
            // evledex both join.
            Assert.True(first.connect(101, eIpcType.wm, 3));
            Assert.True(second.connect(102, eIpcType.evledex));
            // The range check is device > maxDevices, so 999 itself is the highest device that is
            // accepted.
            Assert.True(third.connect(third.maxDevices()));
            Assert.Equal(new[] { 101u, 102u, third.maxDevices() }, connected);
            Assert.True(first.isConnected() && second.isConnected() && third.isConnected());
        }

        [Fact]
        public void ConnectIsRefusedForIpcNoneDevicesOutOfRangeAndWhenConnected()
        {
            var connected = new List<uint>();
            using var driver = new BncsInfodriver();
            driver.ConnectedEvent += connected.Add;
            Assert.False(driver.connect(103, eIpcType.none));
            Assert.False(driver.connect(0));
            Assert.False(driver.connect(driver.maxDevices() + 1));
            // 0x80000000u is past maxDevices as a uint and below 1 as an int, so the range check
            // refuses it either way.
            Assert.False(driver.connect(0x80000000u));
            Assert.False(driver.isConnected());
            Assert.True(driver.connect(103));
            // A driver whose device is not 0 is already connected and is refused, with no second
            // ConnectedEvent.
            Assert.False(driver.connect(104));
            Assert.Equal(new[] { 103u }, connected);
        }

        [Fact]
        public void DisconnectLeavesTheDeviceOnceWithItsEvent()
        {
            var disconnected = new List<uint>();
            using var driver = new BncsInfodriver();
            driver.DisconnectedEvent += disconnected.Add;
            // On a driver that is not connected, disconnect returns false and raises no event; the
            // same holds after the first disconnect.
            Assert.False(driver.disconnect());
            driver.connect(105);
            Assert.True(driver.disconnect());
            Assert.False(driver.isConnected());
            Assert.False(driver.disconnect());
            Assert.Equal(new[] { 105u }, disconnected);
        }

        [Fact]
        public void ClientSlotRequestArrivesAsAnEventThatTheDriverCanAnswer()
        {
            var seen = new List<(uint, uint, string)>();
            using var driver = new BncsInfodriver();
            driver.SlotRequestEvent += (device, index, value) =>
            {
                seen.Add((device, index, value));
                driver.sendSlotRange(index, index);
            };
            driver.connect(106);
            // Connecting writes nothing to the log, but earlier tests may have, so the log is
            // emptied before the lines counted below.
            cc.host.log.Clear();
            Assert.Equal(1, cc.host.slotRequest(106, 7, "camera two"));
            // The return value counts drivers reached. Device 107 has none, and slots 0 and 4097
            // are refused before any driver sees them.
            Assert.Equal(0, cc.host.slotRequest(107, 7, "another device"));
            Assert.Equal(0, cc.host.slotRequest(106, 0, "index 0"));
            Assert.Equal(0, cc.host.slotRequest(106, driver.maxIndexes() + 1, "past the last index"));
            Assert.Equal(new[] { (106u, 7u, "camera two") }, seen);
            // The driver is alone on 106 and so took tx when connecting. Its revertive is logged
            // at once rather than held.
            Assert.Equal(new[] { "revertives 106 7-7" }, cc.host.log);
        }

        [Fact]
        public void ClientMessageArrivesWithItsStringsAndNullsAsNull()
        {
            var seen = new List<(uint, uint, string, string, string)>();
            using var driver = new BncsInfodriver();
            driver.ClientMessageEvent += (ws, device, message, handle, reference) => seen.Add((ws, device, message, handle, reference));
            driver.connect(108);
            Assert.Equal(1, cc.host.clientMessage(3, 108, "hello", "h1", "r1"));
            // StringToHGlobalAnsi gives a zero pointer for null, and the assertion expects the
            // event to deliver null for each of the three strings.
            Assert.Equal(1, cc.host.clientMessage(4, 108, null, null, null));
            Assert.Equal(new[] { (3u, 108u, "hello", "h1", "r1"), (4u, 108u, (string)null, (string)null, (string)null) }, seen);
        }

        [Fact]
        public void SendSlotRangeLogsRevertivesFromTxAndBuffersThemOnRx()
        {
            using var tx = new BncsInfodriver();
            using var rx = new BncsInfodriver();
            // With device 0 the driver is not connected, so sendSlotRange refuses before checking
            // the range.
            Assert.False(tx.sendSlotRange(1, 1));
            tx.connect(109);
            // rx connects second, finds a tx driver already on 109, and takes rx.
            rx.connect(109);
            cc.host.log.Clear();
            Assert.False(tx.sendSlotRange(0, 1));
            Assert.False(tx.sendSlotRange(3, 2));
            Assert.False(tx.sendSlotRange(1, tx.maxIndexes() + 1));
            // Both ends are inclusive, so 1 to 4096 is accepted and adds 4096 revertives.
            Assert.True(tx.sendSlotRange(1, tx.maxIndexes()));
            // An rx driver's send returns true but goes to its buffer, so the log still holds one
            // line.
            Assert.True(rx.sendSlotRange(5, 5));
            Assert.Equal(new[] { $"revertives 109 1-{tx.maxIndexes()}" }, cc.host.log);
            // Flushing appends the held lines after the ones already logged, and then empties the
            // buffer.
            rx.sendBufferedRevertives();
            Assert.Equal(new[] { $"revertives 109 1-{tx.maxIndexes()}", "revertives 109 5-5" }, cc.host.log);
        }

        [Fact]
        public void RedundancyGivesTxToTheFirstDriverAndMovesWithSetRedundancyState()
        {
            var events = new List<string>();
            using var first = new BncsInfodriver();
            using var second = new BncsInfodriver();
            first.RedundancyStateEvent += (device, state) => events.Add($"first {device} {state}");
            second.RedundancyStateEvent += (device, state) => events.Add($"second {device} {state}");
            first.connect(110);
            second.connect(110);
            Assert.Equal((eRedundancyState.tx, eRedundancyState.rx), (first.redundancyState(), second.redundancyState()));
            second.setRedundancyState(eRedundancyState.rx, false);
            // The first call matches the current rx and is skipped. Forcing raises the event again
            // even though nothing changed.
            second.setRedundancyState(eRedundancyState.rx, true);
            // The event for second fires before the loop demotes first, which gives the order
            // "second 110 tx" then "first 110 rx".
            second.setRedundancyState(eRedundancyState.tx, false);
            Assert.Equal(new[] { "first 110 tx", "second 110 rx", "second 110 rx", "second 110 tx", "first 110 rx" }, events);
            Assert.Equal((eRedundancyState.rx, eRedundancyState.tx), (first.redundancyState(), second.redundancyState()));
            first.disconnect();
            // redundancyState reports unknown whenever device is 0, and disconnect also sets the
            // stored value to unknown.
            Assert.Equal(eRedundancyState.unknown, first.redundancyState());
            // setRedundancyMaster needs no connection; it only checks that the device is in 1 to
            // maxDevices.
            Assert.Equal(0, first.setRedundancyMaster(first.maxDevices()));
            Assert.Equal(-1, first.setRedundancyMaster(0));
            Assert.Equal(-1, first.setRedundancyMaster(first.maxDevices() + 1));
        }

        [Fact]
        public void SetDriverStateSendsNowOrHoldsAndSkipsAnUnchangedStateUnlessForced()
        {
            using var driver = new BncsInfodriver();
            driver.connect(111);
            cc.host.log.Clear();
            // The zeroed driver's initial state is 0, which is neither ok nor fail, so the first
            // ok is sent. The repeat is skipped and the forced one sent.
            driver.setDriverState(eDriverState.ok, true, false);
            driver.setDriverState(eDriverState.ok, true, false);
            driver.setDriverState(eDriverState.ok, true, true);
            // With doNow false the line is held in the driver's buffer, like an rx revertive,
            // until sendBufferedRevertives.
            driver.setDriverState(eDriverState.fail, false, false);
            Assert.Equal(new[] { "driver state 111 ok", "driver state 111 ok" }, cc.host.log);
            driver.sendBufferedRevertives();
            Assert.Equal("driver state 111 fail", cc.host.log[^1]);
        }

        [Fact]
        public void ResetCountersZeroesTheHostsCountersForTheDevice()
        {
            using var driver = new BncsInfodriver();
            driver.connect(112);
            cc.host.slotRequest(112, 1, "a");
            cc.host.clientMessage(1, 112, "m", "h", "r");
            driver.sendSlotRange(1, 3);
            // Two requests: one slot request and one client message. Three revertives from slots 1
            // to 3.
            Assert.Equal((2u, 3u), cc.host.counters(112));
            driver.resetCounters();
            // The host sums the counters of drivers on the device; resetting this driver, the only
            // one on 112, zeroes both.
            Assert.Equal((0u, 0u), cc.host.counters(112));
        }

        [Fact]
        public void DisposeDisconnectsTheDriverAndClosesTheHostWhenSet()
        {
            var disconnected = new List<string>();
            using var other = new BncsInfodriver();
            var plain = new BncsInfodriver();
            var closing = new BncsInfodriver();
            other.DisconnectedEvent += device => disconnected.Add($"other {device}");
            plain.DisconnectedEvent += device => disconnected.Add($"plain {device}");
            closing.DisconnectedEvent += device => disconnected.Add($"closing {device}");
            other.connect(113);
            plain.connect(113);
            closing.connect(114);
            cc.host.log.Clear();
            // Disposing without closeHostOnExit disconnects only this driver and leaves other on
            // 113 joined.
            plain.Dispose();
            Assert.True(other.isConnected());
            closing.setCloseHostOnExit(true);
            // The closing driver disconnects itself first, then logs "host closed", then
            // disconnects each remaining driver, which gives the event order asserted below.
            closing.Dispose();
            Assert.Equal(new[] { "plain 113", "closing 114", "other 113" }, disconnected);
            // Disconnecting writes nothing to the log, so the close marker is the only line.
            Assert.Equal(new[] { "host closed" }, cc.host.log);
            Assert.False(other.isConnected());
        }

        /// <summary>
        /// A subclass can reach the raise_ methods and fire each event directly, without going
        /// through the host or the native callbacks.
        /// </summary>
        private class Raising : BncsInfodriver
        {
            public void raiseAll()
            {
                raise_ConnectedEvent(1);
                raise_DisconnectedEvent(2);
                raise_SlotRequestEvent(3, 4, "v");
                raise_ClientMessageEvent(5, 6, "m", "h", "r");
                raise_RedundancyStateEvent(7, eRedundancyState.rx);
            }
        }

        [Fact]
        public void SubclassRaiseCallsRunTheSubscribedHandlers()
        {
            var seen = new List<string>();
            using var driver = new Raising();
            driver.ConnectedEvent += device => seen.Add($"connected {device}");
            driver.DisconnectedEvent += device => seen.Add($"disconnected {device}");
            driver.SlotRequestEvent += (device, index, value) => seen.Add($"slot {device} {index} {value}");
            driver.ClientMessageEvent += (ws, device, message, handle, reference) => seen.Add($"message {ws} {device} {message} {handle} {reference}");
            driver.RedundancyStateEvent += (device, state) => seen.Add($"redundancy {device} {state}");
            driver.raiseAll();
            // Each raise passes its arguments straight to the subscribed handler, in the order of
            // the calls.
            Assert.Equal(new[] { "connected 1", "disconnected 2", "slot 3 4 v", "message 5 6 m h r", "redundancy 7 rx" }, seen);
        }
    }
}
