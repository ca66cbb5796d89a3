using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Talvevan.FlashLoader;
using Talvevan.MelreNor.Obmenex.Connection;
using Talvevan.StandIn;
using Xunit;

// The S-record counters are static and shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashLoader.Tests
{
    /// <summary>
    /// The device stand-in on a free loopback port, and a SRecordProcessor pointed at it as the
    /// flash loader's window points one, with everything it raises collected.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        public readonly DeviceStandIn StandIn = new DeviceStandIn(TextWriter.Null);
        public readonly string Location;
        public readonly SRecordProcessor Processor = new SRecordProcessor();
        public readonly List<string> Status = new List<string>();
        public readonly List<ObmenexEventArgs> Joined = new List<ObmenexEventArgs>();
        public readonly ManualResetEvent Finished = new ManualResetEvent(false);
        public int RecordsSent;
        public uint RecordsLoaded;
        public Exception Failure;
        public bool Completed;

        public Bench(params string[] devices)
        {
            foreach (string device in devices)
                StandIn.Devices.Add(PlayedDevice.Parse(device));

            Location = "127.0.0.1:" + StandIn.Start(0);
            Processor.Location = new ObmenexLocation(InterfaceType.Enet, Location, Location);
            Processor.Status += (o, e) => { lock (Status) Status.Add(e.Message); };
            Processor.DeviceJoinedBus += (o, e) => { lock (Joined) Joined.Add(e); };
            Processor.LoadComplete += (o, e) => RecordsLoaded = e.RecordCount;
            Processor.RecordSent += (o, e) => Interlocked.Increment(ref RecordsSent);
            Processor.UpdateComplete += (o, e) => { Completed = true; Finished.Set(); };
            Processor.UpdateFailed += (o, e) => { Failure = e.ExceptionStatus; Finished.Set(); };
        }

        public PlayedDevice Device(int index)
        {
            return StandIn.Devices[index];
        }

        public bool HasStatus(string line)
        {
            lock (Status) return Status.Contains(line);
        }

        /// <summary>
        /// Discovers and waits for the given number of supported devices.
        /// </summary>
        public void Discover(int supportedDevices)
        {
            Processor.DiscoverNetwork();
            WaitFor(() => { lock (Joined) return Joined.Count == supportedDevices; });
        }

        /// <summary>
        /// Updates the first supported device from the file and waits for the outcome.
        /// </summary>
        public void Update(string file)
        {
            Processor.FileName = file;
            Processor.SelectDevice(0);
            Processor.UpdateDevice();
            Assert.True(Finished.WaitOne(30000), "the update did not finish");
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);

            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            Processor.Terminate();
            Processor.Close();
            StandIn.Stop();
        }
    }

    /// <summary>
    /// Writes the firmware files the tests load.
    /// </summary>
    internal static class Files
    {
        /// <summary>
        /// One S-record line with its byte count and checksum.
        /// </summary>
        public static string Line(char type, uint address, byte[] data)
        {
            int addressBytes = type == '3' || type == '7' ? 4 : type == '2' || type == '8' ? 3 : 2;
            List<byte> bytes = new List<byte> { (byte)(addressBytes + data.Length + 1) };

            for (int i = addressBytes - 1; i >= 0; i--)
                bytes.Add((byte)(address >> (8 * i)));
            bytes.AddRange(data);

            byte checksum = (byte)~bytes.Aggregate(0, (sum, b) => sum + b);
            return "S" + type + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
        }

        /// <summary>
        /// The data of a device-information record: checksum, end address, hardware ID, versions,
        /// software ID, branch, then the model number with its length.
        /// </summary>
        public static byte[] DeviceInformation(byte hardwareId, string model)
        {
            List<byte> data = new List<byte> { 0x34, 0x12, 0xFF, 0x40, 0x00, 0x08, hardwareId, 3, 1, 7, 5, 0, (byte)(model.Length + 1) };
            data.AddRange(Encoding.ASCII.GetBytes(model));
            data.Add(0);
            return data.ToArray();
        }

        public static byte[] Block(int index)
        {
            return Enumerable.Range(0, 16).Select(i => (byte)(index * 16 + i)).ToArray();
        }

        /// <summary>
        /// Header, device information at metaData, dataRecords records of 16 bytes after it,
        /// count and end of block.
        /// </summary>
        public static string SRecordFile(byte hardwareId, uint metaData, int dataRecords)
        {
            List<string> lines = new List<string> { Line('0', 0, Encoding.ASCII.GetBytes("app.s19")) };
            lines.Add(Line('3', metaData, DeviceInformation(hardwareId, "MODEL-" + hardwareId)));
            for (int i = 0; i < dataRecords; i++)
                lines.Add(Line('3', metaData + 0x40 + (uint)(16 * i), Block(i)));
            lines.Add(Line('5', (uint)(dataRecords + 1), new byte[0]));
            lines.Add(Line('7', metaData, new byte[0]));

            return Write(".s19", Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n"));
        }

        /// <summary>
        /// A .bin image of the given size: the header, then counting bytes.
        /// </summary>
        public static string BinaryFile(byte hardwareId, int size)
        {
            byte[] image = new byte[size];
            for (int i = 0; i < size; i++)
                image[i] = (byte)(i * 7);

            byte[] header = { 0xEF, 0xBE, 0x00, 0x42, 0x00, 0x08, hardwareId, 3, 1, 7, 0, 5, 4, (byte)'B', (byte)'I', (byte)'N', 0 };
            header.CopyTo(image, 0);

            return Write(".bin", image);
        }

        private static string Write(string extension, byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, content);
            return path;
        }
    }
}
