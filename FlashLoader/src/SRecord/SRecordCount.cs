#region File Information
//*****************************************************************************
// FILE:    SRecordCount.cs
//
// SUMMARY:
//
//  This S-Record contains the count of data S-Records.
//
//*****************************************************************************
#endregion

namespace Talvevan.SRecord
{
    /// <summary>
    /// This S-Record contains the count of data S-Records.
    /// </summary>
    public class SRecordCount : AbstractSRecord
    {
        #region Constructor

        /// <summary>
        /// All parsing and checking is done by the base constructor; an S5 line has a two-byte
        /// address field.
        /// </summary>
        public SRecordCount(string Record)
            : base(Record)
        {
        }
        #endregion

        /// <summary>
        /// The number of data S-Records associated with this S-Record.
        /// </summary>
        public ushort RecordCount
        {
            // The count is carried in the address field, and the cast keeps its low 16 bits, which
            // hold all of a two-byte address. For S5030003F9 the address 0003 gives a count of 3.
            get { return (ushort)this.Address; }
        }

        /// <summary>
        /// Returns the string representation of the record count.
        /// </summary>
        public override string DataString
        {
            // For that example this reads 3 Data Sequence Records.
            get { return this.RecordCount.ToString() + " Data Sequence Records"; }
        }

        /// <summary>
        /// A nicer string representation of the object than the default representation.
        /// </summary>
        /// <returns>A string representation of the this S-Record.</returns>
        public override string ToString()
        {
            // Fixed label returned through RecordTypeString.
            return "Record Count";
        }
    }
}
