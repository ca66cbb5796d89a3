using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Talvevan.MelreNor.Obmenex.Connection;
using Talvevan.StandIn;
using Xunit;

namespace FlashLoader.Tests
{
    /// <summary>
    /// The connection library as ObmenexFactory hands it out, over Ethernet to the stand-in and
    /// with no connection.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void FactoryGivesEthernetConnectionsAndTheUnconnectedOneByLocation()
        {
            ObmenexFactory.Init();
            using (Bench bench = new Bench("16:146"))
            {
                // With a reachable Enet location the factory returns an open ObmenexConnection, so
                // IsOpen is already true before any discovery.
                IObmenexData connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, bench.Location);
                Assert.IsType<ObmenexConnection>(connection);
                Assert.True(connection.IsOpen());
                connection.Close();
            }

            // Binding port 0 lets the OS pick a free port, and stopping the listener right away
            // leaves a port where nothing listens.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            string closedPort = "127.0.0.1:" + ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();

            // There are three ways to get the unconnected type: an Enet port that refuses the
            // connection, an Enet location without a port, and asking for Unconnected outright.
            // The type is checked by name.
            foreach (IObmenexData unconnected in new[] {
                ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, closedPort),
                ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, "no port"),
                ObmenexFactory.GetObmenexConnection(InterfaceType.Unconnected, "") })
            {
                Assert.Equal("Unconnected_Connection", unconnected.GetType().Name);
                Assert.False(unconnected.IsOpen());
            }

            Assert.Contains(ObmenexFactory.AvailableInterfaces(), i => i.Interface == InterfaceType.Enet && i.Description == "Ethernet");
            // Single fails if there are zero or several configured Enet locations.
            ObmenexLocation configured = ObmenexFactory.AvailableLocations(InterfaceType.Enet).Single();
            Assert.Equal(new ObmenexLocation(InterfaceType.Enet, "127.0.0.1:5020", ""), configured);
            // The HashSet keeps one item for two equal locations, which shows that GetHashCode
            // agrees with Equals for ObmenexLocation, not just Equals.
            Assert.Single(new HashSet<ObmenexLocation> { configured, new ObmenexLocation(InterfaceType.Enet, "127.0.0.1:5020", "") });
            Assert.Empty(ObmenexFactory.AvailableLocations(InterfaceType.Unconnected));
        }

        [Fact]
        public void DiscoveryRaisesJoinedWithTheIdentityAndNotOnBusForSilentZones()
        {
            // Zone is the address minus 15, so addresses 16 and 18 fall in zones 1 and 3.
            // Discovery over zones 1 to 4 should find those two and report zones 2 and 4 as
            // silent.
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog:9:2.3.4:123456:2317", "18:99:XYZ:Other"))
            {
                IObmenexData connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, bench.Location);
                List<ObmenexEventArgs> joined = new List<ObmenexEventArgs>();
                List<int> notOnBus = new List<int>();
                connection.DeviceJoinedBus += (o, e) => { lock (joined) joined.Add(e); };
                connection.DeviceNotOnBus += (o, e) => { lock (notOnBus) notOnBus.Add(e.zone); };

                connection.DiscoverDevices(DeviceType.ANY, 1, 4);
                // Only the silent-zone count is waited on; both silent zones having been reported
                // is taken to mean that discovery has finished.
                Bench.WaitFor(() => { lock (notOnBus) return notOnBus.Count == 2; });

                // Joins are expected in zone order, while the not-on-bus zones are sorted first,
                // so their arrival order is not checked.
                Assert.Equal(new[] { 1, 3 }, joined.Select(e => e.zone));
                Assert.Equal(new[] { 2, 4 }, notOnBus.OrderBy(z => z));
                ObmenexEventArgs first = joined[0];
                Assert.Equal(DeviceType.ANY, first.deviceType);
                Assert.Equal(InterfaceType.Enet, first.busInterfaceType);
                // Both sides are packed into object arrays so one assertion checks every identity
                // field. The values trace from the first descriptor: 146 is the hardware ID, 9 the
                // firmware ID, and 2.3.4 splits into release, prototype and build. Then come
                // serial 123456, date code 2317, part number and name.
                Assert.Equal(new object[] { (byte)146, (byte)9, (byte)2, (byte)3, (byte)4, 123456u, 2317, "MVP-AIN4-427", "Analog" },
                    new object[] { first.hardwareId, first.firmwareId, first.releaseVersion, first.prototypeVersion, first.buildNumber, first.serialNumber, first.dateCode, first.partNumber, first.name });
                // Discovery leaves no request pending, and the measured typical request time lies
                // between 0 and 1000 ms.
                Assert.Equal(0, connection.TotalPendingRequests);
                Assert.InRange(connection.TypicalRequestTimeInMilliseconds, 0, 1000);
                connection.Close();
            }
        }

        /// <summary>
        /// A request to a device that stops answering times out and the device leaves the bus; a
        /// request expecting no reply gets no callback.
        /// </summary>
        [Fact]
        public void SendFrameAnswersOncePerRequestAndADeviceThatFallsSilentLeavesTheBus()
        {
            using (Bench bench = new Bench("16:146"))
            {
                // The concrete type is used because this test calls SendFrame and subscribes to
                // DeviceLeftBus.
                ObmenexConnection connection = (ObmenexConnection)ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, bench.Location);
                List<string> seen = new List<string>();
                connection.DeviceJoinedBus += (o, e) => { lock (seen) seen.Add("joined " + e.zone); };
                connection.DeviceLeftBus += (o, e) => { lock (seen) seen.Add("left " + e.zone); };
                // Each callback records its status and, when a reply came, the reply bytes as
                // hyphenated hex. Order and content then go into one list.
                SendFrameResponse callback = (adu, status) => { lock (seen) seen.Add(status.Status + (adu == null ? "" : " " + BitConverter.ToString(adu))); };

                // Discovery covers zone 1 alone, and the wait below is for its single join entry.
                connection.DiscoverDevices(DeviceType.ANY, 1, 1);
                Bench.WaitFor(() => { lock (seen) return seen.Count == 1; });
                // A frame that expects no reply must add nothing to seen, so the count of 2 waited
                // for next is the join plus one Success.
                connection.SendFrame(DeviceType.ANY, 1, ObmenexLinkFrameType.RequestNotExpectingReply, new byte[] { 0x03, 0xEB }, callback);
                connection.SendFrame(DeviceType.ANY, 1, ObmenexLinkFrameType.RequestExpectingReply, new byte[] { 0x01, 0xEE }, callback);
                Bench.WaitFor(() => { lock (seen) return seen.Count == 2; });
                PlayedDevice device = bench.Device(0);
                bench.StandIn.Devices.Clear();
                // This request reaches no device, so it stays pending until it times out, as the
                // counts 1 and then 0 show.
                connection.SendFrame(DeviceType.ANY, 1, ObmenexLinkFrameType.RequestExpectingReply, new byte[] { 0x01, 0xEE }, callback);
                Assert.Equal(1, connection.TotalPendingRequests);
                Bench.WaitFor(() => { lock (seen) return seen.Count == 4; });
                Assert.Equal(0, connection.TotalPendingRequests);

                // The order is asserted: the device leaves the bus before the timed-out callback
                // runs. The reply 02-EE-00 to the request 01 EE carries function code 0xEE, which
                // ConstructAduFrame maps to BootloaderStatusResponse.
                Assert.Equal(new[] { "joined 1", "Success 02-EE-00", "left 1", "Timeout" }, seen);
                Assert.True(device.SwitchedToBoot);
                connection.Close();
            }
        }

        [Fact]
        public void CloseRaisesClosingThenClosedAndTheConnectionStaysClosed()
        {
            using (Bench bench = new Bench("16:146"))
            {
                IObmenexData connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, bench.Location);
                List<string> events = new List<string>();
                // Each handler records IsOpen at the moment it runs: the connection is still open
                // while BusClosing is raised and already closed when BusClosed is.
                connection.BusClosing += (o, e) => events.Add("closing " + e.busInterfaceType + " " + connection.IsOpen());
                connection.BusClosed += (o, e) => events.Add("closed " + e.busInterfaceType + " " + connection.IsOpen());

                connection.Close();

                Assert.Equal(new[] { "closing Enet True", "closed Enet False" }, events);
            }
        }

        [Fact]
        public void UnconnectedReportsEveryZoneNotOnBusAndRefusesDeviceAccess()
        {
            // No Bench is used here, because the unconnected connection opens nothing.
            IObmenexData connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Unconnected, "");
            List<string> events = new List<string>();
            connection.DeviceNotOnBus += (o, e) => events.Add(e.deviceType + " " + e.zone);
            connection.BusClosing += (o, e) => events.Add("closing " + e.busInterfaceType);
            connection.BusClosed += (o, e) => events.Add("closed " + e.busInterfaceType);

            // Without a bus, each zone from 1 to 3 is reported not on bus in order, keeping the
            // requested Controller type. Close then still raises both closing events, tagged
            // Unconnected.
            connection.DiscoverDevices(DeviceType.Controller, 1, 3);
            connection.Close();

            Assert.Equal(new[] { "Controller 1", "Controller 2", "Controller 3", "closing Unconnected", "closed Unconnected" }, events);
            // Support queries just answer false, while GetValue throws ApplicationException
            // instead of answering through a callback.
            Assert.False(connection.GetMultipleSupported(DeviceType.Controller, 1));
            Assert.False(connection.GetConsumerDataSupported(DeviceType.Controller, 1));
            Assert.Equal(0, connection.TotalPendingRequests);
            Assert.Throws<ApplicationException>(() => connection.GetValue(DeviceType.Controller, 1, 1, 1, 1, null));
        }
    }
}
