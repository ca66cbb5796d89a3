using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Talvevan.MelreNor.Obmenex.Connection;
using Talvevan.StandIn;
using Xunit;

namespace FlashLoader.Tests
{
    /// <summary>
    /// IObmenexData's device object model and IObmenexSyncData, through ObmenexFactory's
    /// connections to a stand-in device that plays samples/model.txt at zone 1 (address 16).
    /// </summary>
    public class ObjectModelTests : IDisposable
    {
        private const DeviceType Any = DeviceType.ANY;
        /// <summary>
        /// The Bench starts without devices, and the constructor adds the played device before the
        /// connection is opened.
        /// </summary>
        private readonly Bench bench = new Bench();
        private readonly IObmenexData connection;
        private readonly PlayedDevice device = PlayedDevice.Parse("16:146:MVP-AIN4-427:Analog");

        public ObjectModelTests()
        {
            // model.txt is read from the test output directory, so it has to be copied there.
            device.Model = DeviceModel.Read(File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.txt")));
            bench.StandIn.Devices.Add(device);
            connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Enet, bench.Location);
        }

        public void Dispose()
        {
            connection.Close();
            bench.Dispose();
        }

        /// <summary>
        /// Asks, waits for the callback and hands back what it got.
        /// </summary>
        private static T Ask<T>(Action<Action<T>> ask)
        {
            // The callback writes result and sets the event, and the test thread reads result only
            // after WaitOne returns true. A callback that does not come within 5 seconds fails the
            // test.
            T result = default(T);
            ManualResetEvent answered = new ManualResetEvent(false);
            ask(answer => { result = answer; answered.Set(); });
            Assert.True(answered.WaitOne(5000), "no callback");
            return result;
        }

        private void Discover()
        {
            // The handler forwards every join to answer; only the first matters, since Ask returns
            // once the event is set.
            Ask<ObmenexEventArgs>(answer => { connection.DeviceJoinedBus += (o, e) => answer(e); connection.DiscoverDevices(Any, 1, 1); });
        }

        [Fact]
        public void ClassesInstancesMembersAndNamesAreListed()
        {
            // Each lambda passes on just the list or ID from the callback's arguments to Ask's
            // answer.
            Assert.Equal(new[] { 1, 2 }, Ask<List<int>>(a => connection.GetDeviceClasses(Any, 1, (t, z, ids, s) => a(ids))));
            Assert.Equal(new[] { 1, 2 }, Ask<List<int>>(a => connection.GetClassInstances(Any, 1, 1, (t, z, c, ids, s) => a(ids))));
            Assert.Equal(new[] { 1, 2, 3 }, Ask<List<int>>(a => connection.GetClassMembers(Any, 1, 2, (t, z, c, ids, s) => a(ids))));
            Assert.Equal(200, Ask<int>(a => connection.GetClassNameId(Any, 1, 2, (t, z, c, id, s) => a(id))));
        }

        [Fact]
        public void ValuesAreReadAndEachSetValueFormChangesTheDevice()
        {
            // The argument order shows in value.Member: GetValue(…, 1, 1, 2) reads member "1.1.2",
            // a float of 21.5.
            ObmenexAttributes value = Ask<ObmenexAttributes>(a => connection.GetValue(Any, 1, 1, 1, 2, (t, z, v, s) => a(v)));
            Assert.Equal(21.5f, value.Value);
            Assert.Equal(DataRepresentation.Float, value.Representation);
            Assert.Equal("1.1.2", value.Member.ToString());

            ObmenexAttributes all = Ask<ObmenexAttributes>(a => connection.GetAllAttributes(Any, 1, 1, 1, 1, (t, z, v, s) => a(v)));
            // Attributes are sorted by key, so the check does not depend on dictionary order.
            Assert.Equal(new object[] { 42L, "Setpoint", "degC", 0L, 100L }, all.Attributes.OrderBy(p => p.Key).Select(p => p.Value));

            // There is one SetValue per data representation, and each answer is compared below
            // with the value written.
            List<ObmenexAttributes> set = new List<ObmenexAttributes>
            {
                Ask<ObmenexAttributes>(a => connection.SetValue(Any, 1, 1, 1, 1, DataRepresentation.Integer, -5L, (t, z, v, s) => a(v))),
                Ask<ObmenexAttributes>(a => connection.SetValue(Any, 1, 1, 1, 2, DataRepresentation.Float, 19.25f, (t, z, v, s) => a(v))),
                Ask<ObmenexAttributes>(a => connection.SetValue(Any, 1, 2, 1, 1, DataRepresentation.String, "bye", (t, z, v, s) => a(v))),
                Ask<ObmenexAttributes>(a => connection.SetValue(Any, 1, 2, 1, 2, DataRepresentation.Cmi, new Cmi(1, 2, 1), (t, z, v, s) => a(v))),
                Ask<ObmenexAttributes>(a => connection.SetValue(Any, 1, 2, 1, 3, DataRepresentation.IntegerList, new List<int> { 70000, -1 }, (t, z, v, s) => a(v))),
            };

            Assert.Equal(-5L, set[0].Value);
            Assert.Equal(19.25f, set[1].Value);
            Assert.Equal("bye", set[2].Value);
            Assert.Equal("1.2.1", set[3].Value.ToString());
            // 70000 is above 65535 and −1 is negative, so the integer list's round trip keeps
            // values wider than 16 bits and keeps their sign.
            Assert.Equal(new[] { 70000, -1 }, (List<int>)set[4].Value);
            // Reading the value back shows the device itself changed, not just the answer to
            // SetValue.
            Assert.Equal(-5L, Ask<ObmenexAttributes>(a => connection.GetValue(Any, 1, 1, 1, 1, (t, z, v, s) => a(v))).Value);
        }

        [Fact]
        public void MultipleMembersAttributesComeWithTheirSupportFlag()
        {
            // The multiple-members flag stays false until discovery has seen the device join.
            Assert.False(connection.GetMultipleSupported(Any, 1));
            Discover();
            Assert.True(connection.GetMultipleSupported(Any, 1));

            List<ObmenexAttributes> attributes = Ask<List<ObmenexAttributes>>(a => connection.GetMultipleMembersAttributes(Any, 1,
                new List<Cmi> { new Cmi(1, 1, 1), new Cmi(2, 1, 1) }, new List<AttributeId> { AttributeId.Value, AttributeId.Units }, (t, z, v, s) => a(v)));

            // Results come in the order the members were asked, and member 2.1.1 answers with its
            // value "hello" alone, with no units.
            Assert.Equal(new[] { "1.1.1", "2.1.1" }, attributes.Select(m => m.Member.ToString()));
            Assert.Equal(new object[] { 42L, "degC" }, attributes[0].Attributes.Values);
            Assert.Equal(new object[] { "hello" }, attributes[1].Attributes.Values);
        }

        [Fact]
        public void UiPagesMenusAndElementsAreListed()
        {
            // The IDs chain together: a page from GetUiPageInfo is asked for its menus, and a menu
            // from there is asked for its elements.
            Assert.Equal(new[] { 10, 11 }, Ask<List<int>>(a => connection.GetUiPageInfo(Any, 1, 1, (t, z, set, ids, s) => a(ids))));
            Assert.Equal(new[] { 20 }, Ask<List<int>>(a => connection.GetUiMenuInfo(Any, 1, 1, 10, (t, z, page, ids, s) => a(ids))));
            Assert.Equal(new[] { "1.1.1", "2.1.1" }, Ask<List<Cmi>>(a => connection.GetMenuElements(Any, 1, 1, 20, 1, (t, z, m, i, e, s) => a(e))).Select(c => c.ToString()));
        }

        [Fact]
        public void ConsumerDataComesFromTheStartingInstanceWithItsSupportFlag()
        {
            // Like the multiple-members flag, consumer-data support turns true only after the
            // device has joined.
            Assert.False(connection.GetConsumerDataSupported(Any, 1));
            Discover();
            Assert.True(connection.GetConsumerDataSupported(Any, 1));

            List<ObmenexAttributes> data = Ask<List<ObmenexAttributes>>(a => connection.GetConsumerData(Any, 1, 5, 2, (t, z, block, v, s) => a(v)));

            Assert.Equal(new object[] { 7L }, data.Select(m => m.Value));
        }

        [Fact]
        public void ResetIsAnsweredAndChangeZoneMovesTheDevice()
        {
            Discover();
            // Discovery runs first so the reset goes to a joined device, and the played device
            // then counts exactly one reset.
            Assert.Equal(CallbackStatus.Success, Ask<CallbackStatusInfo>(a => connection.ResetDevice(Any, 1, (t, z, s) => a(s))).Status);
            Assert.Equal(1, device.ResetCount);

            // After ChangeZone the device answers at zone 4. Its address becomes 19, three above
            // the 16 it had at zone 1, and the support flag is found under the new zone.
            connection.ChangeZone(Any, 1, 4);

            Assert.Equal(new[] { 1, 2 }, Ask<List<int>>(a => connection.GetDeviceClasses(Any, 4, (t, z, ids, s) => a(ids))));
            Assert.Equal(19, device.Address);
            Assert.True(connection.GetMultipleSupported(Any, 4));
        }

        [Fact]
        public void QueryToASilentZoneTimesOutWithNoAnswer()
        {
            // Zone 2 holds no device, yet the callback still comes, with the asked zone, no IDs
            // and status Timeout.
            List<object> answer = Ask<List<object>>(a => connection.GetClassInstances(Any, 2, 1, (t, z, c, ids, s) => a(new List<object> { z, ids, s.Status })));

            Assert.Equal(new object[] { 2, null, CallbackStatus.Timeout }, answer);
        }

        [Fact]
        public void SyncConnectionReturnsTheAnswersAndThrowsOnTimeout()
        {
            // The callback connection is closed before the sync connection is opened on the same
            // location.
            connection.Close();
            IObmenexSyncData sync = ObmenexFactory.GetObmenexSyncConnection(InterfaceType.Enet, bench.Location);
            List<int> joined = new List<int>();
            sync.DeviceJoinedBus += (o, e) => joined.Add(e.zone);
            // The sync connection still reports discovery through DeviceJoinedBus, and the test
            // waits for the join before the blocking calls.
            sync.DiscoverDevices(Any, 1, 1);
            Bench.WaitFor(() => joined.Count == 1);

            Assert.Equal(new[] { 1, 2 }, sync.GetDeviceClasses(Any, 1));
            Assert.Equal(new[] { 1, 2 }, sync.GetClassInstances(Any, 1, 1));
            Assert.Equal(new[] { 1, 2 }, sync.GetClassMembers(Any, 1, 1));
            Assert.Equal(100, sync.GetClassNameId(Any, 1, 1));
            Assert.Equal("Setpoint", sync.GetAllAttributes(Any, 1, 1, 1, 1).Attributes[AttributeId.Name]);
            // SetValue followed by GetValue shows the write reached the device.
            sync.SetValue(Any, 1, 1, 1, 1, DataRepresentation.Integer, 55L);
            Assert.Equal(55L, sync.GetValue(Any, 1, 1, 1, 1).Value);
            sync.ResetDevice(Any, 1);
            Assert.Equal(1, device.ResetCount);
            Assert.True(sync.IsOpen());

            // Where the callback connection reports Timeout, the sync connection throws
            // ApplicationException.
            ApplicationException silent = Assert.Throws<ApplicationException>(() => sync.GetDeviceClasses(Any, 2));
            Assert.Equal("The device did not answer", silent.Message);
            sync.Close();
            Assert.False(sync.IsOpen());
        }
    }
}
