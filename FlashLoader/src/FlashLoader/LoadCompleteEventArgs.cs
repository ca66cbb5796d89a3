#region File Information
//*****************************************************************************
// FILE:    LoadCompleteEventArgs.cs
//
// SUMMARY:
//
//  This is the event argument used to send Load Complete events.
//
//*****************************************************************************
#endregion

#region Using Statements

using System;

#endregion

namespace Talvevan.FlashLoader
{
    /// <summary>
    /// The event argument used to send Load Complete events.
    /// </summary>
    public class LoadCompleteEventArgs : EventArgs
    {
        #region Private Members

        /// <summary>
        /// The number of SRecords loaded.
        /// </summary>
        private uint recordCount;

        /// <summary>
        /// The number of Data SRecords loaded.
        /// </summary>
        private uint dataCount;

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor for LoadCompleteEventArgs.
        /// </summary>
        /// <param name="RecordCount">The number of SRecords loaded.</param>
        /// <param name="DataCount">The number of Data SRecords loaded.</param>
        public LoadCompleteEventArgs(uint RecordCount, uint DataCount)
        {
            // The two counts are kept exactly as the raiser passes them. Nothing checks that
            // DataCount is no larger than RecordCount, and with no setters the pair cannot change
            // after the event is built, so every handler reads the same values.
            this.recordCount = RecordCount;
            this.dataCount = DataCount;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The number of SRecords loaded.
        /// </summary>
        public uint RecordCount
        {
            // Read-only view of the first constructor argument; being a uint it is never negative,
            // and zero is a valid value for a load that produced no records.
            get { return this.recordCount; }
        }

        /// <summary>
        /// The number of Data SRecords loaded.
        /// </summary>
        public uint DataCount
        {
            // Read-only view of the second constructor argument, kept apart from RecordCount so a
            // handler can report data records and all records separately.
            get { return this.dataCount; }
        }

        #endregion
    }
}
