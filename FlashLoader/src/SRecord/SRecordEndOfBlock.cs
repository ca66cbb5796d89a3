#region File Information
//*****************************************************************************
// FILE:    SRecordEndOfBlock.cs
//
// SUMMARY:
//
//  An end of block S-Record.  This record type contains an optional execution
//  address located in the parent S-Record class.
//
//*****************************************************************************
#endregion

namespace Talvevan.SRecord
{
    /// <summary>
    /// An end of block S-Record.  This record type contains an optional
    /// execution addess located in the parent S-Record class.
    /// </summary>
    public class SRecordEndOfBlock : AbstractSRecord
    {
        #region Constructor

        /// <summary>
        /// Parsing and checking happen entirely in the base constructor; S7, S8 and S9 lines all
        /// build this class.
        /// </summary>
        public SRecordEndOfBlock(string Record) : base (Record)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the starting address of the block.
        /// </summary>
        public uint StartAddress
        {
            // The execution address is simply the parsed address field, whose width depends on
            // whether the line was S7, S8 or S9.
            get { return this.Address; }
        }

        #endregion

        /// <summary>
        /// Returns the string representation of the end starting address.
        /// </summary>
        public override string DataString
        {
            // Pads to the type's address width, so an S9 address 0x0100 shows as Starting Address:
            // 0x0100 and the same value in an S7 line as 0x00000100.
            get { return "Starting Address: 0x" + this.Address.ToString("X" + this.AddressSizeChars); }
        }

        /// <summary>
        /// A nicer string representation of the object than the default representation.
        /// </summary>
        /// <returns>A string representation of the this S-Record.</returns>
        public override string ToString()
        {
            // A fixed label, so RecordTypeString gives End of Block whichever of the three types
            // was read.
            return "End of Block";
        }
    }
}
