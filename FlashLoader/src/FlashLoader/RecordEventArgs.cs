#region File Information
//*****************************************************************************
// FILE:    RecordEventArgs.cs
//
// SUMMARY:
//
//  This is the event argument used to send S-Record events.
//
//*****************************************************************************
#endregion

#region Using Statements

using System;
using Talvevan.SRecord;

#endregion

namespace Talvevan.FlashLoader
{
    /// <summary>
    /// The event argument used to send S-Record events.
    /// </summary>
    public class RecordEventArgs : EventArgs
    {
        #region Private Members

        /// <summary>
        /// The S-Record associated with the event.
        /// </summary>
        private AbstractSRecord record;

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor for RecordEventArgs.
        /// </summary>
        /// <param name="Record">The S-Record associated with the event.</param>
        public RecordEventArgs(AbstractSRecord Record)
        {
            // Only the reference is stored, with no null check. Handlers get the same record
            // object the raiser holds, so changes made to it, such as setting Next, are visible
            // through the event.
            this.record = Record;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The S-Record associated with the event.
        /// </summary>
        public AbstractSRecord Record
        {
            // Read-only, so a handler cannot swap the record, though it can still change the
            // record's own settable members.
            get { return this.record; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Override of ToString() for debugging.
        /// </summary>
        /// <returns>A string representation of the object.</returns>
        public override string ToString()
        {
            // A fixed string; it does not include the record, whose own ToString gives either the
            // raw line or a type label.
            return "RecordEventArgs.ToString";
        }

        #endregion
    }
}
