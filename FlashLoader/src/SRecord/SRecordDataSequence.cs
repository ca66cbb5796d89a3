/*
 * A data-carrying S-record line; AbstractSRecord does the parsing, and subtypes reuse a parsed
 * instance through the protected copy constructor.
 */
using Talvevan.FlashLoader;

namespace Talvevan.SRecord
{
    /// <summary>
    /// A class representing an abstract type of a source record.  The data structure under the title of the record varies with each subtype.
    /// </summary>
    public class SRecordDataSequence : AbstractSRecord
    {
        /// <summary>
        /// Initialize the data sequence object with the string record.
        /// </summary>
        /// <param name="Record"></param>
        public SRecordDataSequence(string Record)
            : base(Record)
        {
            // Only records built from text bump the shared static DataCount; the copy constructor
            // leaves it alone, so rewrapping a record as a subtype is not counted twice.
            SRecordDataSequence.DataCount++;
        }

        /// <summary>
        /// Copy the data from the provided DataSequence to the new object.
        /// </summary>
        /// <param name="DataSequence"></param>
        protected SRecordDataSequence(SRecordDataSequence DataSequence)
            : base(DataSequence)
        {
        }

        public override string ToString()
        {
            return ("Data Sequence");
        }
    }
}
