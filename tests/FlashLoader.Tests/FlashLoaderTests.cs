using System.Linq;
using System.Threading;
using Talvevan.StandIn;
using Xunit;

namespace FlashLoader.Tests
{
    /// <summary>
    /// Discovery and updates through SRecordProcessor over Ethernet, with the stand-in as device.
    /// </summary>
    public class FlashLoaderTests
    {
        [Fact]
        public void DiscoveryListsSupportedDevicesInJoinOrderAndReportsTheRest()
        {
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog", "17:99:XYZ-100:Other", "18:151:PG-INTC:Interface"))
            {
                bench.Discover(2);
                // The test waits for the refusal of the hardware-99 device, which shows up as a
                // status line instead of a join.
                Bench.WaitFor(() => bench.HasStatus("XYZ-100 is not supported by this application!"));

                // Only supported devices join, in zone order, and the unsupported device at zone 2
                // leaves a gap between zones 1 and 3.
                Assert.Equal(new[] { "Analog", "Interface" }, bench.Joined.Select(e => e.name));
                Assert.Equal(new[] { 1, 3 }, bench.Joined.Select(e => e.zone));
                Assert.Equal((byte)146, bench.Joined[0].hardwareId);
            }
        }

        [Fact]
        public void DiscoveryWhereNothingListensReportsThatTheConnectionFailedToOpen()
        {
            using (Bench bench = new Bench())
            {
                bench.StandIn.Stop();
                bench.Processor.DiscoverNetwork();

                Assert.True(bench.HasStatus("Failed to open connection."));
            }
        }

        [Fact]
        public void SRecordUpdateProgramsEveryDataRecordAtItsAddress()
        {
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog"))
            {
                bench.Discover(1);
                bench.Update(Files.SRecordFile(146, 0x08004000, 5));

                Assert.Null(bench.Failure);
                Assert.True(bench.Completed);
                PlayedDevice device = bench.Device(0);
                Assert.Equal(1, device.EraseCount);
                // Six blocks means the device information record plus five data blocks. The
                // information sits at 0x08004000 and the data starts at 0x08004040 in 16-byte
                // steps, so block 2 byte 3 lands at 0x08004040 + 32 + 3 = 0x08004063.
                Assert.Equal(6, device.BlocksProgrammed);
                Assert.Equal(Files.DeviceInformation(146, "MODEL-146")[6], device.Memory[0x08004006]);
                for (int i = 0; i < 5; i++)
                    for (int b = 0; b < 16; b++)
                        Assert.Equal(Files.Block(i)[b], device.Memory[(uint)(0x08004040 + 16 * i + b)]);
                // A successful update ends with the device reporting completion, switched to boot,
                // and the port closed.
                Assert.Equal(PlayedDevice.cSTATUS_COMPLETED_OK, device.Status);
                Assert.True(device.SwitchedToBoot);
                Assert.True(bench.HasStatus("Port closed."));
                // Nine records are loaded and nine sent for five data blocks, so four records
                // besides the data lines also go through.
                Assert.Equal(9u, bench.RecordsLoaded);
                Assert.Equal(9, bench.RecordsSent);

                // A next file without device information is not checked against this one's.
                string noInformation = Files.SRecordFile(146, 0x08004000, 2);
                // The file is rewritten without its line at index 1, the device information
                // record.
                System.IO.File.WriteAllLines(noInformation, System.IO.File.ReadAllLines(noInformation).Where((line, i) => i != 1));
                // Finished is still set from the first update, and resetting it lets it mark the
                // end of the second one.
                bench.Finished.Reset();
                bench.Update(noInformation);

                // The second update fails, and the erase message occurs exactly once in all status
                // lines, from the first update. So this update stopped before erasing.
                Assert.NotNull(bench.Failure);
                Assert.Single(bench.Status, "Erasing application image ...");
            }
        }

        /// <summary>
        /// A 300-byte image goes out as blocks of 128, 128 and 44 bytes from 0x08004000, header
        /// included.
        /// </summary>
        [Fact]
        public void BinaryUpdateSendsTheImageInBlocksFromTheApplicationStart()
        {
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog"))
            {
                bench.Discover(1);
                string file = Files.BinaryFile(146, 300);
                bench.Update(file);

                Assert.Null(bench.Failure);
                PlayedDevice device = bench.Device(0);
                Assert.Equal(3, device.BlocksProgrammed);
                // Exactly 300 bytes of memory means nothing was written outside the image, and the
                // loop compares each byte with the file at the same offset from 0x08004000.
                Assert.Equal(300, device.Memory.Count);
                byte[] image = System.IO.File.ReadAllBytes(file);
                for (int i = 0; i < image.Length; i++)
                    Assert.Equal(image[i], device.Memory[(uint)(0x08004000 + i)]);
                // For a binary file the loaded record count equals the block count, 3.
                Assert.Equal(3u, bench.RecordsLoaded);
                Assert.True(device.SwitchedToBoot);
            }
        }

        [Theory]
        [InlineData(".s19")]
        [InlineData(".bin")]
        public void FileForOtherHardwareIsRefusedBeforeAnythingIsErased(string kind)
        {
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog"))
            {
                bench.Discover(1);
                // Files built for hardware ID 151 are offered to a hardware-146 device, in both
                // formats.
                bench.Update(kind == ".bin" ? Files.BinaryFile(151, 300) : Files.SRecordFile(151, 0x08004000, 3));

                Assert.False(bench.Completed);
                Assert.Equal("The selected file is not for this device!", bench.Failure.Message);
                // An erase count of 0 shows the hardware-ID check happens before anything is
                // erased.
                Assert.Equal(0, bench.Device(0).EraseCount);
            }
        }

        [Fact]
        public void TerminateEndsAnUpdateUnderWayAndReportsTheFailure()
        {
            using (Bench bench = new Bench("16:146:MVP-AIN4-427:Analog"))
            {
                bench.Discover(1);
                // 20000 data blocks keep the update running long enough for it to be ended part
                // way.
                bench.Processor.FileName = Files.SRecordFile(146, 0x08004000, 20000);
                bench.Processor.SelectDevice(0);
                bench.Processor.UpdateDevice();
                // More than 20 records sent shows the update is under way before Terminate is
                // called.
                Bench.WaitFor(() => bench.RecordsSent > 20);

                bench.Processor.Terminate();

                // Finished must already be set when Terminate returns, and WaitOne(0) checks that
                // without waiting.
                Assert.True(bench.Finished.WaitOne(0));
                // The recorded failure is ThreadAbortException, so the update thread is aborted
                // rather than left to finish. The port is still closed, the device is not switched
                // to boot, and not all records are sent.
                Assert.IsType<ThreadAbortException>(bench.Failure);
                Assert.False(bench.Completed);
                Assert.True(bench.HasStatus("Port closed."));
                Assert.False(bench.Device(0).SwitchedToBoot);
                Assert.True(bench.RecordsSent < 20000);
            }
        }

        /// <summary>
        /// Hardware IDs outside SelectDevice's list keep the device information at 0x08003000.
        /// </summary>
        [Fact]
        public void DeviceInformationIsReadAtTheMetadataAddressOfTheHardwareId()
        {
            using (Bench bench = new Bench("16:119:RDI-1:Display"))
            {
                bench.Discover(1);
                // Hardware 119 with its file built at 0x08003000 passes, and the model-number
                // status line shows the device information was read there.
                bench.Update(Files.SRecordFile(119, 0x08003000, 2));

                Assert.Null(bench.Failure);
                Assert.True(bench.HasStatus("  Default Model Number: MODEL-119"));
            }
        }
    }
}
