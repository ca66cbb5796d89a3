#region File Information
//*****************************************************************************
// FILE:    AbstractSRecord.cs
//
// SUMMARY:
//
//  An Abstract class that is the basis for all Motorola S-Records.  This base
//  class contains the data structures shared by all S-Records.  This base
//  class also defines the methods that each type of S-Record needs to support
//  to make it more useful for the code that now has to handle them.  This
//  class represents the S-Records individual records and not the entire
//  structure as terminated by the end -of-block S-Record.
//
//*****************************************************************************
#endregion

#region Using Statements

using System;

#endregion

namespace Talvevan.SRecord
{
    /// <summary>
    /// An Abstract class that is the basis for all Motorola S-Records.  This
    /// base class contains the data structures shared by all S-Records.  This
    /// base class also defines the methods that each type of S-Record needs 
    /// to support to make it more useful for the code that now has to handle 
    /// them.  This class represents the S-Records individual records and not 
    /// the entire structure as terminated by the end-of-block S-Record.
    /// </summary>
    public abstract class AbstractSRecord : ISRecord
    {
        #region Private Constants

        /// <summary>
        /// The S-Record start code, always the character 'S'.
        /// </summary>
        private const char cVALID_START_CODE = 'S';

        /// <summary>
        /// The index of the S-Record type in the S-Record string.
        /// </summary>
        private const int cINDEX_OF_RECORD_TYPE = 1;

        /// <summary>
        /// A constant for the unicode null character.
        /// </summary>
        private const char cUNICODE_NULL_CHARACTER = '\0';

        #endregion

        #region Types

        /// <summary>
        /// This enum lists the valid record types of S-Records.
        /// </summary>
        private enum eRecordType
        {
            /// <summary>
            /// Marker for an invalid record type.
            /// </summary>
            eRECORD_TYPE_INVALID = 0x0,

            /// <summary>
            /// A block header record.
            /// </summary>
            eRECORD_TYPE_S0_BLOCK_HEADER = '0',

            /// <summary>
            /// A data sequence record.
            /// </summary>
            eRECORD_TYPE_S1_DATA_SEQUENCE = '1',

            /// <summary>
            /// A data sequence record.
            /// </summary>
            eRECORD_TYPE_S2_DATA_SEQUENCE = '2',

            /// <summary>
            /// A data sequence record.
            /// </summary>
            eRECORD_TYPE_S3_DATA_SEQUENCE = '3',

            /// <summary>
            /// A record count record.
            /// </summary>
            eRECORD_TYPE_S5_RECORD_COUNT = '5',

            /// <summary>
            /// An end of block record.
            /// </summary>
            eRECORD_TYPE_S7_END_OF_BLOCK = '7',

            /// <summary>
            /// An end of block record.
            /// </summary>
            eRECORD_TYPE_S8_END_OF_BLOCK = '8', 

            /// <summary>
            /// An end of block record.
            /// </summary>
            eRECORD_TYPE_S9_END_OF_BLOCK = '9'
        }

        #endregion

        #region Private Static Members

        /// <summary>
        /// The number of SRecords created.
        /// </summary>
        private static uint recordCount = 0;

        /// <summary>
        /// The number of data SRecords created.
        /// </summary>
        private static uint dataCount = 0;

        #endregion

        #region Private Data Members

        /// <summary>
        /// A unique identifier for the object constructed.
        /// </summary>
        private uint identifier;
        
        /// <summary>
        /// The S-Record string.
        /// </summary>
        private string record;

        /// <summary>
        /// The S-Record start code.
        /// </summary>
        private char startCode;

        /// <summary>
        /// The S-Record's record type.
        /// </summary>
        private eRecordType recordType;

        /// <summary>
        /// The S-Record's byte count.
        /// </summary>
        private byte byteCount;

        /// <summary>
        /// The S-Record's address located in bytes 2-3 or 2-4.
        /// </summary>
        private uint address;

        /// <summary>
        /// An array of the Data located in the bytes after the address, if any.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// The S-Record's checksum value.
        /// </summary>
        private byte checksum;

        /// <summary>
        /// Returns the exceptional status of the S-Record, if any.
        /// </summary>
        private Exception exceptionStatus;

        /// <summary>
        /// The S-Record after this one.
        /// </summary>
        private AbstractSRecord next;

        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for AbstractSRecord.
        /// </summary>
        static AbstractSRecord()
        {
            // Initialize the count of created S-Records and Data Sequence Records.
            ResetCount();
        }

        /// <summary>
        /// A factory method for constructing the S-Record subtype from a 
        /// S-Record string.
        /// </summary>
        /// <param name="Record">The S-Record string. </param>
        /// <param name="StartOfMetaData">A flag to identify the S-Record as the first S-Record of the Device Information.</param>
        /// <returns>A reference to an S-Record object of the proper type.</returns>
        public static AbstractSRecord ConstructSRecord(string Record, uint StartOfMetaData)
        {
            // Get the S-Record type.
            char type = Record[AbstractSRecord.cINDEX_OF_RECORD_TYPE];

            // Determine the S-Record type.
            switch (type)
            {
                // An S-Record of type 0.
                case '0':
                    // Only the type character at index 1 picks the subclass, and the chosen
                    // constructor parses and checks the whole line itself. A line with a bad
                    // checksum therefore still comes back as a record with ExceptionStatus set. A
                    // type such as '4' or '6', or any other character, matches no case and reaches
                    // the throw below, and a string shorter than two characters fails on the index
                    // read before the switch.
                    return new SRecordBlockHeader(Record);

                // S-Records of type 1, 2, or 3.
                case '1':
                case '2':
                case '3':
                    // The data record is parsed once. When its address equals StartOfMetaData it
                    // is handed to SRecordDeviceInformation, which is returned in its place, so
                    // only the record starting exactly at that address comes back as device
                    // information.
                    SRecordDataSequence data = new SRecordDataSequence(Record);
                    if (data.Address == StartOfMetaData)
                        return new SRecordDeviceInformation(data);
                    else
                        return data;

                // An S-Record of type 5.
                case '5':
                    // An S5 record carries a count in its address field rather than a load
                    // address.
                    return new SRecordCount(Record);

                // An S-Record of type 7, 8, or 9.
                case '7':
                case '8':
                case '9':
                    // All three end-of-block types share one class; they differ only in the
                    // address width the parser reads for each.
                    return new SRecordEndOfBlock(Record);
            }

            // Unsupported record type, throw an exception.
            throw new Exception("Invalid record type: " + type); 
        }

        /// <summary>
        /// A public method for resetting the count of S-Records created,
        /// including data sequence S-Records.
        /// </summary>
        public static void ResetCount()
        {
            // Reset the value.
            RecordCount = 0;
            // Both counters are static and so are shared by every record in the process; after a
            // reset the next string-constructed record gets identifier 1.
            DataCount = 0;
        }

        #endregion

        #region Static Properties

        /// <summary>
        /// Returns the number of S-Records created.
        /// </summary>
        public static uint RecordCount
        {
            get { return recordCount; }
            // Only this class can change the count, and only the string constructor increments it.
            // The clone constructor leaves it alone, so a copied record adds nothing to the total.
            private set { recordCount = value; }
        }

        /// <summary>
        /// Returns the number of data S-Records created.
        /// </summary>
        public static uint DataCount
        {
            get { return dataCount; }
            // Unlike RecordCount, derived types may set this counter; within this class it is only
            // ever zeroed by ResetCount.
            protected set { dataCount = value; }
        }

        #endregion

        #region Protected Constructors

        /// <summary>
        /// A constructor that clones the passed in AbstractSRecord.
        /// </summary>
        /// <param name="SRecord">The S-Record up clone.</param>
        protected AbstractSRecord(AbstractSRecord SRecord)
        {
            // Clone the S-Record.
            this.Identifier = SRecord.Identifier;
            // Every field is copied, Identifier included, so the copy and the original report the
            // same identifier.
            this.Record = SRecord.Record;
            this.StartCode = SRecord.StartCode;
            this.RecordType = SRecord.RecordType;
            this.ByteCount = SRecord.ByteCount;
            this.Address = SRecord.Address;
            this.Checksum = SRecord.Checksum;
            // The array reference is assigned, not duplicated, so the copy and the original share
            // one Data array and a change to its bytes shows through both.
            this.Data = SRecord.Data;
            this.ExceptionStatus = SRecord.ExceptionStatus;
            // The link to the following record is carried over, so the copy can stand in for the
            // original in a chain.
            this.Next = SRecord.Next;
        }

        /// <summary>
        /// The constructor for AbstractSRecord.
        /// </summary>
        /// <param name="Record">The S-Record string.</param>
        protected AbstractSRecord(string Record)
        {
            // Increment the count of S-Records created.
            AbstractSRecord.RecordCount++;

            // Set the number of S-Records created as this S-Record's identifier.
            this.Identifier = AbstractSRecord.RecordCount;

            // Initialize the properties and fields.
            this.Record = Record;
            // Defaults are set before parsing so that any field a failing parse never reaches
            // holds a known value: a null character that Validate would reject, the invalid type
            // for which AddressSizeBytes is zero, and null Data.
            this.StartCode = cUNICODE_NULL_CHARACTER;
            this.RecordType = eRecordType.eRECORD_TYPE_INVALID; 
            this.ByteCount = 0;
            this.Address = 0;
            this.Checksum = 0;
            this.Data = null;
            this.ExceptionStatus = null;
            this.Next = null;

            // Parse the passed-in S-Record string.
            this.Parse(Record);
        }

        #endregion

        #region Public Properties     

        /// <summary>
        /// The S-Record's unique identifier.
        /// </summary>
        public uint Identifier
        {
            // Taken from RecordCount right after the increment, so the first record built after a
            // reset has identifier 1, the second 2, and so on.
            get { return this.identifier; }
            private set { this.identifier = value; }
        }

        /// <summary>
        /// The S-Record string.
        /// </summary>
        public string Record
        {
            get { return this.record; }
            private set { this.record = value; }
        }

        /// <summary>
        /// The S-Record start code, always the character 'S'.
        /// </summary>
        public char StartCode
        {
            get { return this.startCode; }
            private set { this.startCode = value; }
        }

        /// <summary>
        /// The S-Record's record type.
        /// </summary>
        private eRecordType RecordType
        {
            get { return this.recordType; }
            set { this.recordType = value; }
        }

        /// <summary>
        /// The S-Record string representing the record type.
        /// </summary>
        public string RecordTypeString
        {
            // Returns ToString, so for subclasses that override it this gives a label such as
            // Block Header; for a type that does not override it, it gives the raw record line.
            get { return this.ToString(); }
        }

        /// <summary>
        /// The S-Record's byte count.
        /// </summary>
        public byte ByteCount
        {
            get { return this.byteCount; }
            private set { this.byteCount = value; }
        }

        /// <summary>
        /// The S-Record's 2-4 byte address.
        /// </summary>
        public uint Address
        {
            get { return this.address; }
            private set { this.address = value; }
        }

        /// <summary>
        /// The S-Record's address as a hexadecimal string.
        /// </summary>
        public string AddressString
        {
            // The hex digit count follows the record type and keeps leading zeros, so an S2
            // address 0x1234 prints as 0x001234 and an S3 one as 0x00001234.
            get { return "0x" + this.Address.ToString("X" + this.AddressSizeChars); }
        }

        /// <summary>
        /// The S-Record's address size in bytes.
        /// </summary>
        public byte AddressSizeBytes
        {
            get
            {
                // Zero here marks a type outside the supported set; AddressSizeChars then becomes
                // zero too, and Validate treats zero as an invalid record type.
                switch (this.RecordType)
                {
                    // S0/1/5/9 Address is 2 Bytes
                    case eRecordType.eRECORD_TYPE_S0_BLOCK_HEADER:
                    case eRecordType.eRECORD_TYPE_S1_DATA_SEQUENCE:
                    case eRecordType.eRECORD_TYPE_S5_RECORD_COUNT:
                    case eRecordType.eRECORD_TYPE_S9_END_OF_BLOCK:
                        return 2;

                    // S2/8 Address is 3 Bytes
                    case eRecordType.eRECORD_TYPE_S2_DATA_SEQUENCE:
                    case eRecordType.eRECORD_TYPE_S8_END_OF_BLOCK:
                        return 3;

                    // S3/7 Address is 4 Bytes
                    case eRecordType.eRECORD_TYPE_S3_DATA_SEQUENCE:
                    case eRecordType.eRECORD_TYPE_S7_END_OF_BLOCK:
                        return 4;

                    // Unsupported S-Record type
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// The S-Record's address size in characters.
        /// </summary>
        protected byte AddressSizeChars
        {
            // Each byte is two hex characters in the record line, so an S3 record gives 8 and an
            // unsupported type gives 0.
            get { return (byte)(this.AddressSizeBytes * 2); }
        }

        /// <summary>
        /// An array of the Data located in the bytes after the address, if any.
        /// </summary>
        public byte[] Data
        {
            get { return this.data; }
            private set { this.data = value; }
        }

        /// <summary>
        /// The S-Record's data string.
        /// </summary>
        public virtual string DataString
        {
            // Each byte becomes two upper-case hex digits followed by a space, so {0x0A, 0xFF}
            // gives "0A FF " and an empty array gives an empty string. Data must not be null,
            // which it is when parsing fails before the data array is created.
            get
            {
                // A string of data for display.
                string DataString = string.Empty;

                // For every byte of data.
                foreach (byte DataByte in this.Data)
                    // Build the data string.
                    DataString += DataByte.ToString("X2") + " ";

                // Return the data string.
                return DataString;
            }
        }

        /// <summary>
        /// The S-Record's checksum value.
        /// </summary>
        public byte Checksum
        {
            get { return this.checksum; }
            private set { this.checksum = value; }
        }

        /// <summary>
        /// The S-Record's checksum value as string.
        /// </summary>
        public string ChecksumString
        {
            // Always two digits, so a checksum of 12 shows as 0x0C.
            get { return "0x" + this.Checksum.ToString("X2"); }
        }

        /// <summary>
        /// Gets the exceptional status of the S-Record, if any.
        /// </summary>
        public Exception ExceptionStatus
        {
            // Null when the line parsed and passed every check; otherwise it holds the first
            // exception raised, whether from a parse step or from Validate.
            get { return this.exceptionStatus; }
            private set { this.exceptionStatus = value; }
        }

        /// <summary>
        /// The S-Record after this one.
        /// </summary>
        public AbstractSRecord Next
        {
            // The string constructor leaves this null and the clone constructor copies it; any
            // chain of records is built by setting it from outside.
            get { return this.next; }
            set { this.next = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A method for parsing the S-Record string up into it's constituent parts.
        /// </summary>
        /// <param name="Record">The S-Record string.</param>
        private void Parse(string Record)
        {
            // The line is read left to right with i as a cursor: start code, type, byte count,
            // address, data, checksum. CalculatedChecksum sums every byte from the byte count up
            // to the last data byte.
            try
            {
                // The index of characters in this S-Record.
                int i = 0;

                // Build the S-Record properties.
                this.StartCode  = Record[i++];
                // The type character is cast straight to the enum, whose members hold the codes of
                // the supported type characters. Any other character gives an unnamed value for
                // which AddressSizeBytes returns zero.
                this.RecordType = (eRecordType)Record[i++];

                // The byte count is two hex characters and counts the address, data and checksum
                // bytes that follow it, not itself or the type.
                this.ByteCount = byte.Parse(Record.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                byte CalculatedChecksum = this.ByteCount;
                i += 2;

                // The whole address is parsed in one go, but i is not moved here. The loop below
                // walks the same characters again two at a time, adding each address byte to the
                // sum and leaving i on the first data character. For an S2 address 012345 the sum
                // gains 0x01, 0x23 and 0x45.
                this.Address = uint.Parse(Record.Substring(i, this.AddressSizeChars), System.Globalization.NumberStyles.HexNumber);

                for (int c = 0; c < this.AddressSizeBytes; c++, i += 2)
                    CalculatedChecksum += byte.Parse(Record.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);

                // Data length is the byte count less the address bytes and the single checksum
                // byte, so an S1 line with byte count 0x13 holds 19 - 2 - 1 = 16 data bytes. A
                // byte count smaller than the address size plus one gives a negative length; the
                // array creation then throws, and the catch below records it.
                this.Data = new byte[this.ByteCount - this.AddressSizeBytes - 1];

                // Each byte is stored and added in one step. The byte sum wraps modulo 256 in C#'s
                // default unchecked context, which is the one-byte arithmetic the checksum uses.
                for (int c = 0; c < this.Data.Length; c++, i += 2)
                    CalculatedChecksum += this.Data[c] = byte.Parse(Record.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);

                // The checksum is the two characters right after the data, and anything further
                // along the line is ignored. A line too short to reach it makes Substring throw,
                // which is caught below.
                this.Checksum = byte.Parse(Record.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);

                // The checksum is the ones compliment of the sum of all the bytes.
                CalculatedChecksum = (byte)~CalculatedChecksum;

                // Validation runs only when every field was read. Worked example S1030000FC: byte
                // count 03, address 0000, no data, sum 0x03, ones' complement 0xFC, which matches
                // the stored checksum, so the record is valid.
                this.Validate(CalculatedChecksum);
            }
            catch (Exception ex)
            {
                // Failures are stored rather than thrown, so the constructor never fails on a bad
                // line. Callers must test ExceptionStatus, and fields set before the failure keep
                // their parsed values.
                this.ExceptionStatus = ex;
            }
        }

        /// <summary>
        /// The checks run in this order and the first to fail throws, so only that one failure is
        /// reported through ExceptionStatus.
        /// </summary>
        private void Validate(byte CalculatedChecksum)
        {
            // Only the upper-case letter S passes; a lower-case s fails.
            if (this.StartCode != cVALID_START_CODE)
                throw new Exception("Invalid start code: " + this.StartCode);

            if (this.AddressSizeBytes == 0)
                throw new Exception("Invalid record type: " + (char)this.RecordType);
            
            // Three bytes is the smallest count that holds a two-byte address and the checksum
            // with no data.
            if (this.ByteCount < 3)
                throw new Exception("Invalid byte count: " + this.ByteCount);
            
            // Both values appear in decimal in the message, since byte.ToString is called without
            // a format.
            if (CalculatedChecksum != this.Checksum)
                throw new Exception("Invalid checksum: " + this.Checksum + " != " + CalculatedChecksum);
        }

        #endregion

        /// <summary>
        /// A nicer string representation of the object than the default representation.
        /// </summary>
        /// <returns>A string representation of the this S-Record.</returns>
        public override string ToString()
        {
            // The base form is the raw line as read, unchanged; subclasses replace it with a short
            // label, which also changes RecordTypeString.
            return this.Record;
        }
    }
}
