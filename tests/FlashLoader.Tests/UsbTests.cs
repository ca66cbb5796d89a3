using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Talvevan.MelreNor.Obmenex.Connection;
using Xunit;

namespace FlashLoader.Tests
{
    /// <summary>
    /// Discovery on a port opened again, and an update through SRecordProcessor, over a Usb
    /// location: a pseudo-terminal that socat joins to the stand-in's port, opened with the
    /// modem-line stand-in preloaded (see the README's test command).
    /// </summary>
    public class UsbTests : IDisposable
    {
        private readonly Bench bench = new Bench("16:146:MVP-AIN4-427:Analog", "17:99:XYZ-100:Other");
        private readonly string port = "/dev/ttyUSB-test" + Process.GetCurrentProcess().Id;
        private readonly Process socat;

        public UsbTests()
        {
            ProcessStartInfo start = new ProcessStartInfo("socat", "pty,link=" + port + ",raw,echo=0,ignoreeof tcp:" + bench.Location);
            start.UseShellExecute = false;
            socat = Process.Start(start);
            Bench.WaitFor(() => File.Exists(port));

            bench.Processor.Location = ObmenexFactory.AvailableLocations(InterfaceType.Usb).Single(l => l.Location == port);
        }

        public void Dispose()
        {
            bench.Dispose();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(port);
        }

        [Fact]
        public void UsbConnectionClosedAndOpenedAgainOnTheSamePortDiscoversTheDeviceAgain()
        {
            for (int opened = 0; opened < 2; opened++)
            {
                IObmenexData connection = ObmenexFactory.GetObmenexConnection(InterfaceType.Usb, port);
                List<ObmenexEventArgs> joined = new List<ObmenexEventArgs>();
                connection.DeviceJoinedBus += (o, e) => { lock (joined) joined.Add(e); };
                // A collection interrupts every thread, as one during an update does; a read
                // thread left over from the first connection would then read this port.
                GC.Collect();

                connection.DiscoverDevices(DeviceType.ANY, 1, 1);
                Bench.WaitFor(() => { lock (joined) return joined.Count == 1; });
                connection.Close();
            }
        }

        [Fact]
        public void SRecordUpdateOverUsbProgramsTheDevice()
        {
            bench.Discover(1);
            bench.Update(Files.SRecordFile(146, 0x08004000, 5));

            Assert.Null(bench.Failure);
            Assert.Equal(6, bench.Device(0).BlocksProgrammed);
            Assert.Equal(Files.Block(4)[15], bench.Device(0).Memory[0x08004040 + 16 * 4 + 15]);
            Assert.True(bench.Device(0).SwitchedToBoot);
        }
    }
}
