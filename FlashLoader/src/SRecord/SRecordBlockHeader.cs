#region File Information
//*****************************************************************************
// FILE:    SRecordBlockHeader.cs
//
// SUMMARY:
//
//  The block header S-Record.  This record type contains an optional
//  file name located in the parent S-Record class.
//
//*****************************************************************************
#endregion

#region Using Statements

using System.Text;

#endregion

namespace Talvevan.SRecord
{
    /// <summary>
    /// The block header S-Record.  This record type contains an optional file
    /// name located in the parent S-Record class.
    /// </summary>
    public class SRecordBlockHeader : AbstractSRecord
    {
        #region Constructor

        /// <summary>
        /// Constructor for SRecordBlockHeader.
        /// </summary>
        /// <param name="Record">The S-Record string.</param>
        public SRecordBlockHeader(string Record) : base(Record)
        {

        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the file name from the data of the S-Record.
        /// </summary>
        public string FileName
        {
            // The header's data bytes, which follow the two-byte address, are decoded as ASCII at
            // one byte per character. Bytes above 0x7F come out as question marks, and an empty
            // data field gives an empty string. A null Data array, left when parsing failed early,
            // makes GetString throw.
            get 
            {
                // Convert the raw bytes to characters.
                return new ASCIIEncoding().GetString(this.Data);
            }
        }

        /// <summary>
        /// Returns the string representation of the file name.
        /// </summary>
        public override string DataString
        {
            // Built on FileName, so it behaves the same way for empty or missing data; the address
            // bytes never appear in it.
            get { return "File Name: " + this.FileName; }
        }
        /// <summary>
        /// A nicer string representation of the object than the default representation.
        /// </summary>
        /// <returns>A string representation of the this S-Record.</returns>
        public override string ToString()
        {
            // Fixed label used by RecordTypeString in place of the raw line.
            return "Block Header";
        }

        #endregion

    }
}
