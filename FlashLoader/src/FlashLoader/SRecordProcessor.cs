/*
 * Drives a firmware update of one bus-connected module. It opens a connection for the given
 * Location, collects supported devices as they announce themselves, and after one is selected runs
 * the update on a worker thread. An S-record file is parsed into a linked list of records, and its
 * device-information record is checked against the device's hardware ID; a .bin file is read as a
 * header followed by fixed 128-byte blocks. Both paths erase the application, send each data block
 * and wait for its acknowledgement, request verification, switch the device to its bootloader and
 * close the port. Every request goes through SendFrame, which blocks on a semaphore until the
 * connection's callback stores the reply in a shared field, and callers must call DiscoverNetwork,
 * then SelectDevice, then UpdateDevice.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Talvevan.Obmenex;
using Talvevan.Obmenex.Frames;
using Talvevan.MelreNor.Obmenex;
using Talvevan.MelreNor.Obmenex.Connection;

namespace Talvevan.FlashLoader
{
    using Talvevan.SRecord;

    /// <summary>
    /// One instance holds one connection, one device list and one target, so it handles one update
    /// at a time. Events are raised on the worker thread or on the thread that runs the
    /// connection's callbacks, so user-interface handlers must marshal to their own thread.
    /// </summary>
    public class SRecordProcessor
    {
        #region Constants

        /// <summary>
        /// Longest time SendFrame waits for a reply to a request that expects one; past it
        /// SendFrame throws and the current update fails.
        /// </summary>
        private const int cWAIT_FOR_RESPONSE_TIMEOUT_MS = 5000;
        /// <summary>
        /// Size of each block cut from a .bin file, and the step BinaryTask advances the address by.
        /// </summary>
        private const int cBLOCK_SIZE_BYTES = 128;

        #endregion

        #region Fields

        /// <summary>
        /// Only LoadRecords opens it; it is a field so the catch block there can also close it.
        /// </summary>
        private StreamReader Reader;
        /// <summary>
        /// Created by DiscoverNetwork when there is none or it is closed, and reused for discovery
        /// and every request of the update; it is set back to null when it fails to open.
        /// </summary>
        private ObmenexConnection Connection;
        private Thread UpdateThread;
        /// <summary>
        /// Starts at zero with a maximum of one: GenericResponse releases it when a reply or
        /// failure arrives, and SendFrame takes it, so each awaited request pairs with one
        /// callback.
        /// </summary>
        private Semaphore SemSynchronousSend;
        /// <summary>
        /// Written by GenericResponse on the callback thread and read by SendFrame after the
        /// semaphore is taken; SendFrame clears it before each send.
        /// </summary>
        private ObmenexAduFrame Response;

        /// <summary>
        /// Supported devices in the order they announced themselves; SelectDevice indexes into it,
        /// so the index the user picks must follow the order of DeviceJoinedBus events.
        /// </summary>
        private List<ObmenexEventArgs> DeviceList;
        private ObmenexEventArgs TargetDevice;

        /// <summary>
        /// Passed to AbstractSRecord.ConstructSRecord for each line; SelectDevice sets it per
        /// hardware ID, so it must run before an S-record file is loaded.
        /// </summary>
        private uint StartOfMetaData;

        /// <summary>
        /// Set by LoadRecords to the last device-information record in the file; Task reads its
        /// fields, so a first run with a file that has none fails with a null reference.
        /// </summary>
        private SRecordDeviceInformation DeviceInformation;

        /// <summary>
        /// Blocks of the .bin file in file order, header included; BinaryTask sends element n to
        /// address 0x08004000 + 128 × n.
        /// </summary>
        private List<byte[]> ListOfBinaryRecords;

        #endregion

        #region Constructor

        /// <summary>
        /// Starts with no connection, so the first DiscoverNetwork creates one, and with the
        /// semaphore empty, so the first wait blocks until a callback releases it.
        /// </summary>
        public SRecordProcessor()
        {
            Reader = null;
            Connection = null;
            FileName = null;
            UpdateThread = null;
            SemSynchronousSend = new Semaphore(0, 1);
            Response = null;
            DeviceList = new List<ObmenexEventArgs>();

            // Default used until SelectDevice picks a value for the chosen target.
            StartOfMetaData = 0x08003000u;
            DeviceInformation = null;
        }

        #endregion

        #region	Properties

        public string FileName { get; set; }
        public ObmenexLocation Location { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Prints what is known about TargetDevice and returns at once, leaving the update to a new
        /// thread. SelectDevice must have run and FileName must be set, or this throws on the
        /// caller's thread.
        /// </summary>
        public void UpdateDevice()
        {
            // Display file information
            CallbackWriteLine(string.Format("File: {0}", FileName));
            CallbackWriteLine(string.Format("Location: {0}", Location.Description));

            // Display device information
            CallbackWriteLine(string.Format("Target Device: {0}{1}", TargetDevice.name, Environment.NewLine));

            CallbackWriteLine("Device Information:");
            CallbackWriteLine(string.Format("  Model Number: {0}", TargetDevice.partNumber));
            CallbackWriteLine(string.Format("  Firmware Revision: {0}.{1:d2}.{2:d2}", TargetDevice.releaseVersion, TargetDevice.prototypeVersion, TargetDevice.buildNumber));
            CallbackWriteLine(string.Format("  Serial Number: {0}", TargetDevice.serialNumber));
            // The date code holds year and week as two decimal pairs, so 2317 prints as (23/17).
            CallbackWriteLine(string.Format("  Date Code (YY/WW): ({0:d2}/{1:d2})", TargetDevice.dateCode / 100, TargetDevice.dateCode % 100));
            CallbackWriteLine(string.Format("  Hardware ID: {0} (0x{1})", TargetDevice.hardwareId, TargetDevice.hardwareId.ToString("X2")));
            CallbackWriteLine(string.Format("  Software ID: {0}{1}", TargetDevice.firmwareId, Environment.NewLine));

            // Start the update thread
            if ( FileName.EndsWith(".bin") )
                UpdateThread = new Thread(new ThreadStart(BinaryTask));
            else
                UpdateThread = new Thread(new ThreadStart(Task));
            // The thread body was chosen above by a case-sensitive check for a .bin ending; any
            // other name, including one ending in .BIN, is parsed as S-records.
            UpdateThread.Name = "SRecordProcessor.Task";
            UpdateThread.Priority = ThreadPriority.Normal;
            // The thread is not marked as background, so an unfinished update keeps the process
            // alive until it ends or Terminate aborts it.
            UpdateThread.Start();
        }

        /// <summary>
        /// Abort raises ThreadAbortException inside the worker; the catch in Task or BinaryTask
        /// sees it as an ordinary exception and raises UpdateFailed before the abort continues, and
        /// Join waits for that to finish.
        /// </summary>
        public void Terminate()
        {
            if ( (UpdateThread != null) && (UpdateThread.IsAlive) )
            {
                UpdateThread.Abort();
                UpdateThread.Join();
            }
        }

        /// <summary>
        /// Closes the connection DiscoverNetwork made, if there is one.
        /// </summary>
        public void Close()
        {
            if (Connection != null)
                Connection.Close();
        }

        /// <summary>
        /// Body of the S-record update. It loads and parses the whole file, shows its device
        /// information and refuses a file whose hardware ID differs from the target's, all before
        /// touching the device. Any exception from loading, the check or programming ends here and
        /// is reported through UpdateFailed instead of escaping the thread.
        /// </summary>
        private void Task()
        {
            try
            {
                AbstractSRecord Head = null;
                AbstractSRecord Tail = null;

                // Reset any record count or checksum
                AbstractSRecord.ResetCount();
                // The previous file's device information must not stand in for this file's.
                DeviceInformation = null;
                // Head and Tail come back as the first and last records of the file; for an empty
                // file Head stays null and this load sets no DeviceInformation.
                LoadRecords(ref Head, ref Tail);

                // Display file information
                CallbackWriteLine("File Information:");
                CallbackWriteLine(string.Format("  Default Model Number: {0}", DeviceInformation.DefaultModelNumber));
                CallbackWriteLine(string.Format("  Firmware Revision: {0}.{1}.{2}.{3}", DeviceInformation.ReleaseVersion, DeviceInformation.PrototypeVersion.ToString("00"), DeviceInformation.BuildVersion.ToString("00"), DeviceInformation.BranchVersion.ToString("00")));
                CallbackWriteLine(string.Format("  Application Image Checksum: 0x{0}", DeviceInformation.ApplicationImageChecksum.ToString("X4")));
                CallbackWriteLine(string.Format("  Application End Address: 0x{0}", DeviceInformation.EndAddress.ToString("X8")));
                CallbackWriteLine(string.Format("  Hardware ID: {0} (0x{1})", DeviceInformation.HardwareId, DeviceInformation.HardwareId.ToString("X2")));
                CallbackWriteLine(string.Format("  Software ID: {0}{1}", DeviceInformation.SoftwareId, Environment.NewLine));

                // Make sure the files matches the device
                if ( DeviceInformation.HardwareId != TargetDevice.hardwareId )
                    throw new Exception("The selected file is not for this device!");

                // Update the application
                ProgramDevice(ref Head, ref Tail);

                // Announce that the device was successfully updated
                if ( UpdateComplete != null )
                    UpdateComplete(this, null);
            }
            catch (Exception Ex)
            {
                // Announce that the device failed to be updated
                if ( UpdateFailed != null )
                    UpdateFailed(this, new UpdateFailedEventArgs(Ex));
            }
            finally
            {
            }
        }

        /// <summary>
        /// Body of the .bin update. It mirrors ProgramDevice, but sends raw blocks at computed
        /// addresses and checks the hardware ID read from the file header instead of a metadata
        /// record.
        /// </summary>
        private void BinaryTask()
        {
            try
            {
                byte HardwareId;

                // The whole file is read before any device traffic, so a file that cannot be read
                // fails without erasing anything.
                LoadBinaryFile(out HardwareId);

                // Make sure the files matches the device
                if (HardwareId != TargetDevice.hardwareId)
                    throw new Exception("The selected file is not for this device!");

                // This inner try closes the connection on any failure after the hardware check,
                // then rethrows to the outer catch, which raises UpdateFailed.
                try
                {
                    CallbackWriteLine("Erasing application image ...");
                    EraseApplication();
                    WaitForBootloader(BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_ERASING_COMPLETE);
                    CallbackWriteLine("Erase complete." + Environment.NewLine);

                    // Load the file onto the device
                    CallbackWriteLine("Loading records ...");
                    DateTime Tick = DateTime.Now;

                    // Blocks are written back to back: block 0 at 0x08004000, block 1 at
                    // 0x08004080, block 2 at 0x08004100, and so on.
                    uint Address = 0x08004000u;
                    foreach (byte[] ReadBytes in ListOfBinaryRecords)
                    {
                        // The event carries no record here because blocks are not S-records, so
                        // handlers receive a null record.
                        if (RecordSent != null)
                            RecordSent(this, new RecordEventArgs(null));
                        // Returns only once the device acknowledges this address, so blocks go out
                        // strictly in order, one at a time.
                        SendRecord(Address, ReadBytes);
                        Address += cBLOCK_SIZE_BYTES;
                    }
                    CallbackWriteLine("Load complete.");
                    // Elapsed time is the tick difference, printed in TimeSpan's default format.
                    CallbackWriteLine(string.Format("Load time: {0}{1}", new TimeSpan(DateTime.Now.Ticks - Tick.Ticks).ToString(), Environment.NewLine));

                    // Verify the file by requesting an application image checksum from the device
                    CallbackWriteLine("Verifying application image ...");
                    // This request only starts the check; the following poll waits until the
                    // bootloader reports success, or throws on a failure status.
                    VerifyApplication();
                    WaitForBootloader(BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_COMPLETED_OK);
                    CallbackWriteLine("Verify complete." + Environment.NewLine);

                    // Forces the device to bootload after exiting bootloader
                    CallbackWriteLine("Switching to bootloader ...");
                    SwitchToBoot();

                    // Disconnect the device
                    Connection.Close();
                    CallbackWriteLine("Port closed.");
                }
                catch (Exception Ex)
                {
                    Connection.Close();
                    CallbackWriteLine("Port closed.");
                    throw Ex;
                }

                // Announce that the device was successfully updated
                if (UpdateComplete != null)
                    UpdateComplete(this, null);
            }
            catch (Exception Ex)
            {
                // Announce that the device failed to be updated
                if (UpdateFailed != null)
                    UpdateFailed(this, new UpdateFailedEventArgs(Ex));
            }
            finally
            {
            }
        }

        /// <summary>
        /// Reads the header of a binary image file and splits the file into blocks
        /// </summary>
        /// <param name="HardwareId">Hardware ID stored in the file header</param>
        private void LoadBinaryFile(out byte HardwareId)
        {
            // The header read below is a 2-byte checksum and a 4-byte end address, then seven
            // single bytes (hardware ID, release, prototype, build, branch, software ID,
            // model-number length), then that many bytes of model number, with multi-byte values
            // little-endian as BinaryReader reads them. A file shorter than the fixed 13 bytes
            // throws EndOfStreamException.
            BinaryReader BinaryReader = new BinaryReader(File.OpenRead(this.FileName));

            try
            {
                byte[] ReadBytes;

                ushort ApplicationImageChecksum = BinaryReader.ReadUInt16();    // 2 bytes
                uint EndAddress = BinaryReader.ReadUInt32();                    // 4 bytes
                HardwareId = BinaryReader.ReadByte();                             // 1 byte
                byte ReleaseVersion = BinaryReader.ReadByte();                  // 1 byte
                byte PrototypeVersion = BinaryReader.ReadByte();                // 1 byte
                byte BuildVersion = BinaryReader.ReadByte();                    // 1 byte
                byte BranchVersion = BinaryReader.ReadByte();                   // 1 byte
                byte SoftwareId = BinaryReader.ReadByte();                      // 1 byte
                byte ModelNumberLength = BinaryReader.ReadByte();               // 1 byte
                byte[] ModelNumberBytes = BinaryReader.ReadBytes(ModelNumberLength);
                // Trailing NUL characters are cut so a padded model field prints without them.
                string ModelNumber = Encoding.UTF8.GetString(ModelNumberBytes).TrimEnd('\0');
            
                // Display file information
                CallbackWriteLine("File Information:");
                CallbackWriteLine(string.Format("  Size: {0} bytes", BinaryReader.BaseStream.Length));
                CallbackWriteLine(string.Format("  Default Model Number: {0}", ModelNumber));
                CallbackWriteLine(string.Format("  Firmware Revision: {0}.{1}.{2}.{3}", ReleaseVersion, PrototypeVersion.ToString("00"), BuildVersion.ToString("00"), BranchVersion.ToString("00")));
                CallbackWriteLine(string.Format("  Application Image Checksum: 0x{0}", ApplicationImageChecksum.ToString("X4")));
                CallbackWriteLine(string.Format("  Application End Address: 0x{0}", EndAddress.ToString("X8")));
                CallbackWriteLine(string.Format("  Hardware ID: {0} (0x{1})", HardwareId, HardwareId.ToString("X2")));
                CallbackWriteLine(string.Format("  Software ID: {0}{1}", SoftwareId, Environment.NewLine));

                // Rewinding means the header is sent as the start of the first block, not skipped.
                BinaryReader.BaseStream.Position = 0;

                // Read the entire file
                ListOfBinaryRecords = new List<byte[]>();
                // ReadBytes returns fewer bytes at the end of the stream, so the last block may be
                // short: a 300-byte file gives blocks of 128, 128 and 44 bytes.
                while (BinaryReader.BaseStream.Position < BinaryReader.BaseStream.Length)
                {
                    ReadBytes = BinaryReader.ReadBytes(cBLOCK_SIZE_BYTES);

                    ListOfBinaryRecords.Add(ReadBytes);
                }
                // This is to update the file upload status
                if (LoadComplete != null)
                    LoadComplete(this, new LoadCompleteEventArgs((uint)ListOfBinaryRecords.Count, (uint)ListOfBinaryRecords.Count));

                // Close the file
                BinaryReader.Close();
            }
            catch (Exception Ex)
            {
                // Closing here as well as on success keeps the file from staying open when a
                // read fails.
                BinaryReader.Close();
                throw Ex;
            }
        }

        /// <summary>
        /// Turns each line into a record with ConstructSRecord and links it after Tail, so the list
        /// keeps file order. Head and Tail are ref so the caller receives the list; if Head is not
        /// null on entry, the new records are appended to the existing list.
        /// </summary>
        private void LoadRecords(ref AbstractSRecord Head, ref AbstractSRecord Tail)
        {
            Reader = new StreamReader(FileName);

            try
            {
                AbstractSRecord SRecord;
                string ReadString;

                while ((ReadString = Reader.ReadLine()) != null)
                {
                    // Whatever ConstructSRecord throws for a line propagates after the reader is
                    // closed, so one bad line ends the whole load.
                    SRecord = AbstractSRecord.ConstructSRecord(ReadString, StartOfMetaData);

                    // Append to list
                    if ( Head == null )
                    {
                        Head = SRecord;
                        Tail = Head;
                    }
                    else
                    {
                        Tail.Next = SRecord;
                        Tail = SRecord;
                    }

                    // Record device information
                    if (SRecord is SRecordDeviceInformation)
                        DeviceInformation = (SRecordDeviceInformation)SRecord;

                    // This is to update the file upload status
                    if (LoadRecord != null)
                        LoadRecord(this, new RecordEventArgs(SRecord));
                }

                // This is to update the file upload status
                if (LoadComplete != null)
                    LoadComplete(this, new LoadCompleteEventArgs(AbstractSRecord.RecordCount, AbstractSRecord.DataCount));

                Reader.Close();
            }
            catch (Exception Ex)
            {
                // Closing here as well as on success keeps the file from staying open when parsing
                // fails.
                Reader.Close();
                throw Ex;
            }
        }

        /// <summary>
        /// Creates the connection only when none is open, so repeated calls reuse an open one
        /// without discovering again; devices arrive later through Connection_DeviceJoinedBus, not
        /// through a return value. Location must be set before the first call.
        /// </summary>
        public void DiscoverNetwork()
        {
            if (Connection == null || !Connection.IsOpen())
            {
                // Emptied only when a new connection is made, so indexes from the current
                // discovery stay valid while the connection lives.
                DeviceList.Clear();
                Connection = ObmenexFactory.GetObmenexConnection(Location) as ObmenexConnection;
                if (Connection == null)
                {
                    CallbackWriteLine("Failed to open connection.");
                    return;
                }
                Connection.DeviceJoinedBus += new ObmenexEventHandler(Connection_DeviceJoinedBus);

                // USB and Ethernet make one DiscoverDevices call for any type with
                // arguments 1 and 17, while other interfaces first query the two named module
                // types, with 1, 8 and 1, 4, before the same general call.
                switch ( Location.Interface )
                {
                    case InterfaceType.Usb:
                        Connection.DiscoverDevices(DeviceType.ANY, 1, 17);
                        break;

                    case InterfaceType.Enet:
                        Connection.DiscoverDevices(DeviceType.ANY, 1, 17);
                        break;

                    default:
                        Connection.DiscoverDevices(DeviceType.Controller, 1, 8);
                        Connection.DiscoverDevices(DeviceType.Cmi, 1, 4);
                        Connection.DiscoverDevices(DeviceType.ANY, 1, 17);
                        break;
                }
            }

            // Make sure it is open
            if (!Connection.IsOpen())
            {
                CallbackWriteLine("Failed to open connection.");
                Connection = null;
            }
        }

        /// <summary>
        /// Erases, sends every data record, verifies and switches to the bootloader, each step
        /// blocking until the device answers. Head is advanced through the ref parameter, so the
        /// caller's Head is null after a normal return.
        /// </summary>
        private void ProgramDevice(ref AbstractSRecord Head, ref AbstractSRecord Tail)
        {
            try
            {
                CallbackWriteLine("Erasing application image ...");
                EraseApplication();
                WaitForBootloader(BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_ERASING_COMPLETE);
                CallbackWriteLine("Erase complete." + Environment.NewLine);

                // Load the file onto the device
                CallbackWriteLine("Loading records ...");
                DateTime Tick = DateTime.Now;
                // RecordSent fires for every record, so progress counts match the loaded total,
                // but only data-sequence records are transmitted; other record types stay on the
                // host.
                while (Head != null)
                {
                    if (RecordSent != null)
                        RecordSent(this, new RecordEventArgs(Head));

                    // Don't send metadata
                    if (Head is SRecordDataSequence)
                    {
                        this.SendRecord(Head);
                    }

                    Head = Head.Next;
                }
                CallbackWriteLine("Load complete.");
                CallbackWriteLine(string.Format("Load time: {0}{1}", new TimeSpan(DateTime.Now.Ticks - Tick.Ticks).ToString(), Environment.NewLine));

                // Verify the file by requesting an application image checksum from the device
                CallbackWriteLine("Verifying application image ...");
                VerifyApplication();
                WaitForBootloader(BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_COMPLETED_OK);
                CallbackWriteLine("Verify complete." + Environment.NewLine);

                // Forces the device to bootload after exiting bootloader
                CallbackWriteLine("Switching to bootloader ...");
                SwitchToBoot();

                // Disconnect the device
                Connection.Close();
                CallbackWriteLine("Port closed.");
            }
            catch (Exception Ex)
            {
                // The port is closed on any failure before rethrowing, so Task reports
                // UpdateFailed with the connection already closed.
                Connection.Close();
                CallbackWriteLine("Port closed.");

                throw Ex;
            }
        }

        /// <summary>
        /// Called by the connection for each device found during discovery. Supported hardware IDs
        /// are added to DeviceList and forwarded through DeviceJoinedBus; others are only reported
        /// as unsupported, so DeviceList holds exactly the forwarded devices in forwarding order.
        /// </summary>
        void Connection_DeviceJoinedBus(object o, ObmenexEventArgs e)
        {
            // Need to show the header
            if ( DeviceList.Count == 0 )
                CallbackWriteLine("Select a device ...");

            CallbackWriteLine(string.Format("{0}: {1} {2} joined the bus!", e.zone, e.deviceType, e.name));

            // A device whose ID is outside this set never reaches DeviceList, so it can never be
            // selected or updated.
            switch (e.hardwareId)
            {
                case (byte)eHardwareId.eHARDWARE_ID_RMA_PLUS:
                case (byte)eHardwareId.eHARDWARE_ID_RDI:
                case (byte)eHardwareId.eHARDWARE_ID_CC:
                case (byte)eHardwareId.eHARDWARE_ID_RMZ_407:
                case (byte)eHardwareId.eHARDWARE_ID_QSM_MASTER:
                case (byte)eHardwareId.eHARDWARE_ID_RMF:
                case (byte)eHardwareId.eHARDWARE_ID_RMGL:
                case (byte)eHardwareId.eHARDWARE_ID_RMUH:
                case (byte)eHardwareId.eHARDWARE_ID_RMZ_427:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_SR:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_ECT:
                case (byte)eHardwareId.eHARDWARE_ID_AC_4_ZONE_ESC_MASTER:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_DNT:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_JR:
                case (byte)eHardwareId.eHARDWARE_ID_MVP_AIN4_427:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_MASTER_STD:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_SLAVE_STD:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_SLAVE_ISO:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_MASTER_ISO:
                case (byte)eHardwareId.eHARDWARE_ID_POWERGLIDE_INTC:
                case (byte)eHardwareId.eHARDWARE_ID_RME_PLUS:
                case (byte)eHardwareId.eHARDWARE_ID_MVP_AIN4_407:
{
                    DeviceList.Add(e);

                    if (DeviceJoinedBus != null)
                        DeviceJoinedBus(o, e);
                    break;
}
                default:
                    CallbackWriteLine(string.Format("{0} is not supported by this application!", e.partNumber));
                    break;
            }

            return;
        }

        /// <summary>
        /// Picks the target by index into DeviceList and sets the metadata start that LoadRecords
        /// will use; an index outside the list throws ArgumentOutOfRangeException. It must run
        /// after discovery and before UpdateDevice.
        /// </summary>
        public void SelectDevice(int Index)
        {
            TargetDevice = DeviceList[Index];

            // Every ID listed here gets 0x08004000; any other, including RDI and CC, which
            // discovery accepts, falls back to 0x08003000.
            switch ( TargetDevice.hardwareId )
            {
                case (byte)(eHardwareId.eHARDWARE_ID_RMA_PLUS):
                case (byte)(eHardwareId.eHARDWARE_ID_RMZ_407):
                case (byte)(eHardwareId.eHARDWARE_ID_QSM_MASTER):
                case (byte)(eHardwareId.eHARDWARE_ID_RMF):
                case (byte)(eHardwareId.eHARDWARE_ID_RMGL):
                case (byte)(eHardwareId.eHARDWARE_ID_RMUH):
                case (byte)(eHardwareId.eHARDWARE_ID_RMZ_427):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_SR):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_ECT):
                case (byte)(eHardwareId.eHARDWARE_ID_AC_4_ZONE_ESC_MASTER):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_DNT):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_JR):
                case (byte)(eHardwareId.eHARDWARE_ID_MVP_AIN4_427):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_MASTER_STD):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_SLAVE_STD):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_SLAVE_ISO):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_MASTER_ISO):
                case (byte)(eHardwareId.eHARDWARE_ID_POWERGLIDE_INTC):
                case (byte)(eHardwareId.eHARDWARE_ID_RME_PLUS):
                case (byte)(eHardwareId.eHARDWARE_ID_MVP_AIN4_407):
                {
                    StartOfMetaData = 0x08004000u;
                    break;
                }
                default:
                {
                    StartOfMetaData = 0x08003000u;
                    break;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Delegate for device joined bus event
        /// </summary>
        public delegate void DeviceJoinedBusEventHandler(object sender, ObmenexEventArgs e);
        /// <summary>
        /// Raised from the connection's callback for supported devices only, after each is added to
        /// DeviceList.
        /// </summary>
        public event DeviceJoinedBusEventHandler DeviceJoinedBus;

        /// <summary>
        /// Delegate event for load status event
        /// </summary>
        public delegate void StatusEventHandler(object sender, StatusEventArgs e);
        /// <summary>
        /// Carries every progress line; raised through CallbackWriteLine, which ignores exceptions
        /// from handlers.
        /// </summary>
        public event StatusEventHandler Status;

        /// <summary>
        /// Delegate event for load record event
        /// </summary>
        public delegate void LoadRecordEventHandler(object sender, RecordEventArgs e);
        /// <summary>
        /// Raised once per parsed S-record line, before anything is sent.
        /// </summary>
        public event LoadRecordEventHandler LoadRecord;

        /// <summary>
        /// Delegate event for load progress event
        /// </summary>
        public delegate void LoadCompleteEventHandler(object sender, LoadCompleteEventArgs e);
        /// <summary>
        /// Raised after the whole file is read, with record and data counts for S-record files or
        /// the block count twice for .bin files.
        /// </summary>
        public event LoadCompleteEventHandler LoadComplete;

        public delegate void RecordSentEventHandler(object sender, RecordEventArgs e);
        /// <summary>
        /// Raised just before each record or block is handled, including S-records that are then
        /// skipped because they are not data.
        /// </summary>
        public event RecordSentEventHandler RecordSent;

        /// <summary>
        /// Delegate event for update complete event
        /// </summary>
        public delegate void UpdateCompleteEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised on the worker thread after a successful update, with null event arguments.
        /// </summary>
        public event UpdateCompleteEventHandler UpdateComplete;

        public delegate void UpdateFailedEventHandler(object sender, UpdateFailedEventArgs e);
        /// <summary>
        /// Raised on the worker thread with the exception that ended the update, including a thread
        /// abort from Terminate.
        /// </summary>
        public event UpdateFailedEventHandler UpdateFailed;

        #endregion

        #region Hardware ID

        /// <summary>
        /// Hardware IDs accepted by this tool, compared after casting to byte. Members without a
        /// value follow the previous one plus one, so RDI is 119, CC is 120 and RME_PLUS is 152.
        /// </summary>
        private enum eHardwareId
        {
            eHARDWARE_ID_RMA_PLUS = 118,
            eHARDWARE_ID_RDI,
            eHARDWARE_ID_CC,
            eHARDWARE_ID_RMZ_407 = 123,
            eHARDWARE_ID_QSM_MASTER = 126,
            eHARDWARE_ID_RMF = 128,
            eHARDWARE_ID_RMGL = 131,            // 0x83
            eHARDWARE_ID_RMUH,
            eHARDWARE_ID_RMZ_427,
            eHARDWARE_ID_POWERGLIDE_SR = 138,   // 0x8A
            eHARDWARE_ID_POWERGLIDE_ECT,
            eHARDWARE_ID_AC_4_ZONE_ESC_MASTER,  // RMP
            eHARDWARE_ID_POWERGLIDE_DNT = 142,  // 0x8E
            eHARDWARE_ID_POWERGLIDE_JR,
            eHARDWARE_ID_MVP_AIN4_427 = 146,    // 0x92
            eHARDWARE_ID_POWERGLIDE_MASTER_STD,
            eHARDWARE_ID_POWERGLIDE_SLAVE_STD,
            eHARDWARE_ID_POWERGLIDE_SLAVE_ISO,
            eHARDWARE_ID_POWERGLIDE_MASTER_ISO,
            eHARDWARE_ID_POWERGLIDE_INTC,
            eHARDWARE_ID_RME_PLUS,
            eHARDWARE_ID_MVP_AIN4_407 = 154,    // 0x9A
        };

        #endregion

        #region Send/Receive Methods

        /// <summary>
        /// This is a synchronous response due to the limited points of access on the
        /// embedded side.
        /// </summary>
        private ObmenexAduFrame SendFrame(ObmenexAduFrame Request)
        {
            // Cleared first so a reply that never arrives, or a timeout callback that leaves the
            // field untouched, yields null.
            Response = null;

            // Map the LDU type to the frame type
            ObmenexLinkFrameType LinkFrameType = ObmenexLinkFrameType.RequestExpectingReply;
            // Data frames expecting a reply map to RequestExpectingReply and those not
            // expecting one to RequestNotExpectingReply; any other LDU type keeps the first.
            switch (Request.LduFrameType)
            {
                case ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY:
                    LinkFrameType = ObmenexLinkFrameType.RequestExpectingReply; break;

                case ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY:
                    LinkFrameType = ObmenexLinkFrameType.RequestNotExpectingReply; break;
            }

            // Send the frame
            this.Connection.SendFrame(this.TargetDevice.deviceType, this.TargetDevice.zone,
                LinkFrameType, Request.Adu, this.GenericResponse);

            // Wait for the response from the embedded side
            if (Request.LduFrameType == ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY)
            {
                // Wait for the response
                if (!SemSynchronousSend.WaitOne(cWAIT_FOR_RESPONSE_TIMEOUT_MS))
                    throw new Exception("No response");
            }

            // For a request that expects no reply this returns without waiting, so the value is
            // whatever the callback has stored by then.
            return Response;
        }

        /// <summary>
        /// Runs on the connection's callback thread once per sent frame. Success stores the parsed
        /// reply, a timeout leaves the null that SendFrame set, and any other status stores null;
        /// in every case the semaphore is released so SendFrame stops waiting.
        /// </summary>
        private void GenericResponse(byte[] Adu, CallbackStatusInfo statusInfo)
        {
            switch (statusInfo.Status)
            {
                case CallbackStatus.Success:
                    // Convert sequence of bytes to frame object
                    Response = ObmenexAduFrame.ConstructAduFrame(Adu);
                    break;

                case CallbackStatus.Timeout:
                    break;

                default:
                    Response = null;
                    Debug.WriteLine("Null response");
                    break;
            }

            // Signal receipt
            SemSynchronousSend.Release();
        }

        #endregion

        #region Bootloader

        /// <summary>
        /// The reply is only logged; callers confirm the erase by polling the bootloader status
        /// next.
        /// </summary>
        private void EraseApplication()
        {
            EraseApplicationRequest Request = new EraseApplicationRequest();
            EraseApplicationResponse Response = (EraseApplicationResponse)SendFrame(Request);
            Debug.WriteLine(Response);
        }
        
        /// <summary>
        /// Polls the bootloader status until it matches Status. A null reply is retried after one
        /// second with no limit, any other non-failure status is retried after one second by
        /// calling itself, and only a failure status throws here; a missing reply makes SendFrame
        /// throw "No response", which also ends the wait. Each mismatched poll adds one second and
        /// one level of recursion.
        /// </summary>
        private void WaitForBootloader(BootloaderStatusResponse.eBootloaderStatus Status)
        {
            BootloaderStatusRequest Request = new BootloaderStatusRequest();
            BootloaderStatusResponse Response;

            do
            {
                Response = (BootloaderStatusResponse)SendFrame(Request);
                if (Response == null)
                    Thread.Sleep(1000);
            }
            while (Response == null);
            
            Debug.WriteLine(Response.Status);
            if (Response.Status != Status)
            {
                // The exception message names the status that was awaited, not the one received.
                if (Response.Status == BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_FAILURE)
                    throw new Exception(string.Format("Wait failed: {0}", Status));
                else
                {
                    Thread.Sleep(1000);
                    WaitForBootloader(Status);
                }
            }
        }

        /// <summary>
        /// This is the generic Flash Data Request method
        /// </summary>
        private void SendRecord(AbstractSRecord Record)
        {
            // Builds the request from an S-record, so its address and data come from that record.
            SendRecord(new FlashDataRequest(Record));
        }

        /// <summary>
        /// This is the generic Flash Data Request method
        /// </summary>
        private void SendRecord(uint Address, byte[] Data)
        {
            // Builds the request from a raw address and block, as used for .bin files.
            SendRecord(new FlashDataRequest(Address, Data));
        }

        /// <summary>
        /// This is the generic Flash Data Request method
        /// </summary>
        private void SendRecord(FlashDataRequest Request)
        {
            // Keep sending until the successful response is received
            while (true)
            {
                // Send the request
                ObmenexAduFrame Response = SendFrame(Request);

                // The frame is type FlashDataResponse if no error occurred
                if ((Response is FlashDataResponse) && (((FlashDataResponse)Response).Address == Request.Address))
                    return;
                // Any other reply, including null or an acknowledgement for another address,
                // resends the same request with no retry limit; only an exception from SendFrame
                // leaves the loop.
                Debug.WriteLine("do over");
            }
        }

        /// <summary>
        /// Starts the device's image check. A reply of another type throws on the cast and a
        /// missing reply throws on the Status read, and either fails the update like any other
        /// exception.
        /// </summary>
        private void VerifyApplication()
        {
            VerifyApplicationRequest Request = new VerifyApplicationRequest();
            BootloaderStatusResponse Response = (BootloaderStatusResponse)SendFrame(Request);
            Debug.WriteLine(Response.Status);
        }

        /// <summary>
        /// The 100 ms pause runs before the caller closes the connection.
        /// </summary>
        private void SwitchToBoot()
        {
            SwitchToBootRequest Request = new SwitchToBootRequest();
            SendFrame(Request);
            Thread.Sleep(100);
        }

        private void SoftwareReset()
        {
            SoftwareResetRequest Request = new SoftwareResetRequest();
            SendFrame(Request);
            Thread.Sleep(100);
        }

        #endregion

        #region Auxilliary Methods

        /// <summary>
        /// Every progress line goes through here; exceptions thrown by Status handlers are
        /// swallowed, so a failing display cannot stop discovery or an update.
        /// </summary>
        private void CallbackWriteLine(string Message)
        {
            try
            {
                if (Status != null)
                    Status(this, new StatusEventArgs(Message));
            }
            catch { }
        }

        #endregion
    }
}
