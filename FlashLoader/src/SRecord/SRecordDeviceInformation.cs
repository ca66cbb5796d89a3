/*
 * Reads device and firmware identity from the data bytes of an already parsed data sequence
 * record, at fixed offsets: checksum at 0-1, end address at 2-5, one byte each for hardware,
 * release, prototype, build, software and branch at 6-11, then a length byte at 12 and the model
 * number text from 13. Every property decodes on each call and nothing is cached, and a data field
 * shorter than an offset makes that getter throw.
 */
using System;
using System.Text;

namespace Talvevan.SRecord
{
    /// <summary>
    /// Class to represent the Device Information type of S-Record.
    /// </summary>
    public class SRecordDeviceInformation : SRecordDataSequence
    {
        /// <summary>
        /// Create the object from a fundamental data sequence.
        /// </summary>
        /// <param name="DataSequence"></param>
        public SRecordDeviceInformation(SRecordDataSequence DataSequence)
            : base(DataSequence)
        {
        }

        /// <summary>
        /// 16 bit checksum of the application image.
        /// </summary>
        public UInt16 ApplicationImageChecksum
        {
            get
            {
                byte[] ChecksumBytes = new byte[2];

                // Multi-byte fields go through BitConverter, so they are read in the machine's
                // byte order, least significant byte first on the usual x86 Windows PCs.
                Array.Copy(base.Data, 0, ChecksumBytes, 0, ChecksumBytes.Length);

                return BitConverter.ToUInt16(ChecksumBytes, 0);
            }
        }

        /// <summary>
        /// End Address of the application.
        /// </summary>
        public UInt32 EndAddress
        {
            get
            {
                byte[] AddressBytes = new byte[4];

                // Takes bytes 2 to 5; for example 00 80 01 00 on a little-endian machine gives
                // 0x00018000.
                Array.Copy(base.Data, 2, AddressBytes, 0, AddressBytes.Length);

                return BitConverter.ToUInt32(AddressBytes, 0);
            }
        }

        /// <summary>
        /// Gets the device hardware type.
        /// </summary>
        public byte HardwareId
        {
            get
            {
                return (base.Data[6]);
            }
        }

        /// <summary>
        /// Gets the software release version.
        /// </summary>
        public byte ReleaseVersion
        {
            get
            {
                return (base.Data[7]);
            }
        }

        /// <summary>
        /// Gets the software prototype version.
        /// </summary>
        public byte PrototypeVersion
        {
            get
            {
                return (base.Data[8]);
            }
        }

        /// <summary>
        /// Gets the software build version.
        /// </summary>
        public byte BuildVersion
        {
            get
            {
                return (base.Data[9]);
            }
        }

        /// <summary>
        /// Gets the device software type.
        /// </summary>
        public byte SoftwareId
        {
            get
            {
                return (base.Data[10]);
            }
        }

        /// <summary>
        /// Gets the device software branch id.
        /// </summary>
        public byte BranchVersion
        {
            get
            {
                return (base.Data[11]);
            }
        }

        /// <summary>
        /// Gets the length of the default model number.
        /// </summary>
        public byte DefaultModelNumberSizeBytes
        {
            get
            {
                return (base.Data[12]);
            }
        }

        /// <summary>
        /// Gets the default model number.
        /// </summary>
        public string DefaultModelNumber
        {
            get
            {
                // Reads one byte fewer than the length byte: with Data[12] = 5, bytes 13 to 16
                // become a four-character string; a length byte of 0 gives a count of -1 and
                // GetString throws, and bytes above 0x7F decode as '?'.
                return new ASCIIEncoding().GetString(base.Data, 13, DefaultModelNumberSizeBytes - 1);
            }
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
