/*
 * STAND-IN for the bus-connected modules, which are not rebuilt here. A console program that
 * listens on a loopback TCP port and plays the devices given on its command line, with the framing
 * of the Enet and Usb links: bus address (1 byte), ADU length (2 bytes, big-endian), ADU. Each
 * device answers the identity request, the bootloader function codes and, from the object model
 * given with it (DeviceModel.cs), the object-model requests; it keeps the bytes it is sent by
 * address, and prints what it does.
 *
 * Usage: mono DeviceStandIn.exe PORT DEVICE...
 *   DEVICE is address:hardwareId[:partNumber[:name[:firmwareId[:release.prototype.build[:serialNumber[:dateCode]]]]]][=MODELFILE]
 *   e.g. 16:146:MVP-AIN4:Analog=samples/model.txt 17:99:XYZ-1:Other
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Talvevan.StandIn
{
    /// <summary>
    /// One played device: its identity, its flash memory and its bootloader state.
    /// </summary>
    public class PlayedDevice
    {
        public const byte cSTATUS_IDLE = 0x00;
        public const byte cSTATUS_ERASING_COMPLETE = 0x05;
        public const byte cSTATUS_PROGRAMMING_APPLICATION = 0x06;
        public const byte cSTATUS_COMPLETED_OK = 0x08;
        public const byte cSTATUS_FAILURE = 0x09;

        public byte Address;
        public byte HardwareId;
        public byte FirmwareId = 1;
        public byte ReleaseVersion = 1;
        public byte PrototypeVersion = 0;
        public byte BuildNumber = 0;
        public UInt32 SerialNumber;
        public UInt16 DateCode = 2317;
        public string PartNumber = "";
        public string Name = "";

        /// <summary>
        /// Programmed bytes by address; emptied by an erase.
        /// </summary>
        public readonly Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        public int EraseCount;
        public int BlocksProgrammed;
        public byte Status = cSTATUS_IDLE;
        public bool SwitchedToBoot;
        public int ResetCount;
        public DeviceModel Model = DeviceModel.Read(new string[0]);

        /// <summary>
        /// Parses the DEVICE form of the command line.
        /// </summary>
        public static PlayedDevice Parse(string text)
        {
            string[] withModel = text.Split(new[] { '=' }, 2);
            string[] parts = withModel[0].Split(':');
            PlayedDevice device = new PlayedDevice();

            if (withModel.Length > 1) device.Model = DeviceModel.Read(File.ReadAllLines(withModel[1]));

            device.Address = byte.Parse(parts[0]);
            device.HardwareId = byte.Parse(parts[1]);
            device.SerialNumber = (UInt32)(1000 + device.Address);
            if (parts.Length > 2) device.PartNumber = parts[2];
            if (parts.Length > 3) device.Name = parts[3];
            if (parts.Length > 4) device.FirmwareId = byte.Parse(parts[4]);
            if (parts.Length > 5)
            {
                string[] version = parts[5].Split('.');
                device.ReleaseVersion = byte.Parse(version[0]);
                device.PrototypeVersion = byte.Parse(version[1]);
                device.BuildNumber = byte.Parse(version[2]);
            }
            if (parts.Length > 6) device.SerialNumber = UInt32.Parse(parts[6]);
            if (parts.Length > 7) device.DateCode = UInt16.Parse(parts[7]);

            return device;
        }

        /// <summary>
        /// The reply ADU to a request, or null when none is due.
        /// </summary>
        public byte[] Answer(byte[] adu, TextWriter log)
        {
            byte functionCode = adu[1];

            switch (functionCode)
            {
                case 0x01:
                    return Identity();

                case 0xEC:
                    Memory.Clear();
                    EraseCount++;
                    BlocksProgrammed = 0;
                    Status = cSTATUS_ERASING_COMPLETE;
                    Print(log, "erased");
                    return new byte[] { 0x02, 0xEC };

                case 0xED:
                    uint address = (uint)((adu[2] << 24) | (adu[3] << 16) | (adu[4] << 8) | adu[5]);
                    for (int i = 6; i < adu.Length; i++)
                        Memory[address + (uint)(i - 6)] = adu[i];
                    BlocksProgrammed++;
                    Status = cSTATUS_PROGRAMMING_APPLICATION;
                    Print(log, string.Format("programmed {0} bytes at 0x{1:X8}", adu.Length - 6, address));
                    return new byte[] { 0x02, 0xED, adu[2], adu[3], adu[4], adu[5] };

                case 0xEE:
                    if (adu.Length > 2)
                    {
                        Status = (Status == cSTATUS_PROGRAMMING_APPLICATION) ? cSTATUS_COMPLETED_OK : cSTATUS_FAILURE;
                        Print(log, string.Format("verified {0} blocks, {1} bytes: {2}", BlocksProgrammed, Memory.Count, Status == cSTATUS_COMPLETED_OK ? "ok" : "failed"));
                    }
                    return new byte[] { 0x02, 0xEE, Status };

                case 0xEB:
                    SwitchedToBoot = true;
                    Print(log, "switched to boot");
                    return null;

                case 0xEF:
                    Status = cSTATUS_IDLE;
                    Print(log, "software reset");
                    return null;

                case 0x0E:
                    ResetCount++;
                    Print(log, "reset");
                    return new byte[] { 0x02, 0x0E };

                case 0x0F:
                    // The new zone keeps the address range, and so the type, of the old one.
                    int newZone = (adu[2] << 8) | adu[3];
                    int offset = Address <= 3 ? 0 : Address <= 11 ? 3 : Address <= 15 ? 11 : 15;
                    Print(log, string.Format("moved to zone {0}, bus address {1}", newZone, newZone + offset));
                    Address = (byte)(newZone + offset);
                    return null;

                default:
                    List<byte> payload = Model.Answer(functionCode, new DeviceModel.Reader(adu));
                    if (payload == null)
                    {
                        Print(log, string.Format("unknown function code 0x{0:X2}", functionCode));
                        return null;
                    }
                    if (functionCode == 0x05) Print(log, "value set");
                    payload.InsertRange(0, new byte[] { 0x02, functionCode });
                    return payload.ToArray();
            }
        }

        private byte[] Identity()
        {
            List<byte> reply = new List<byte> { 0x02, 0x01, HardwareId, FirmwareId, ReleaseVersion, PrototypeVersion, BuildNumber,
                (byte)(SerialNumber >> 24), (byte)(SerialNumber >> 16), (byte)(SerialNumber >> 8), (byte)SerialNumber,
                (byte)(DateCode >> 8), (byte)DateCode, Model.Flags };

            foreach (string text in new string[] { PartNumber, Name })
            {
                reply.Add((byte)text.Length);
                reply.AddRange(Encoding.ASCII.GetBytes(text));
            }

            return reply.ToArray();
        }

        private void Print(TextWriter log, string what)
        {
            lock (log) log.WriteLine("device {0} (hardware ID {1}): {2}", Address, HardwareId, what);
        }
    }

    /// <summary>
    /// Serves the played devices to every client that connects.
    /// </summary>
    public class DeviceStandIn
    {
        public readonly List<PlayedDevice> Devices = new List<PlayedDevice>();
        private readonly TextWriter log;
        private TcpListener listener;

        public DeviceStandIn(TextWriter log)
        {
            this.log = log;
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one. Returns the port.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            Thread acceptThread = new Thread(AcceptClients);
            acceptThread.IsBackground = true;
            acceptThread.Start();

            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread clientThread = new Thread(() => Serve(client));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();

                try
                {
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 3);
                        byte[] adu = ReadExactly(stream, (header[1] << 8) | header[2]);
                        PlayedDevice device = Devices.Find(d => d.Address == header[0]);

                        if (device == null || adu.Length < 2) continue;

                        byte[] reply;
                        lock (device) reply = device.Answer(adu, log);

                        if (reply == null) continue;

                        byte[] frame = new byte[reply.Length + 3];
                        frame[0] = device.Address;
                        frame[1] = (byte)(reply.Length >> 8);
                        frame[2] = (byte)reply.Length;
                        reply.CopyTo(frame, 3);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];

            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("end of stream");
                read += n;
            }

            return buffer;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: DeviceStandIn PORT address:hardwareId[:partNumber[:name[:firmwareId[:release.prototype.build[:serialNumber[:dateCode]]]]]]...");
                Environment.Exit(2);
            }

            DeviceStandIn standIn = new DeviceStandIn(Console.Out);
            for (int i = 1; i < args.Length; i++)
                standIn.Devices.Add(PlayedDevice.Parse(args[i]));

            int port = standIn.Start(int.Parse(args[0]));
            Console.WriteLine("Device stand-in listening on 127.0.0.1:{0}", port);
            foreach (PlayedDevice device in standIn.Devices)
                Console.WriteLine("  device at bus address {0}: hardware ID {1}, {2} {3}", device.Address, device.HardwareId, device.PartNumber, device.Name);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
