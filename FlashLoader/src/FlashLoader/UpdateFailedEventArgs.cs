/*
 * Event data for a failed update; holds the exception exactly as passed, so handlers can inspect
 * or report it, and null stays null.
 */
using System;

namespace Talvevan.FlashLoader
{
    public class UpdateFailedEventArgs : EventArgs
    {
        Exception ex;

        public UpdateFailedEventArgs(Exception e)
        {
            ex = e;
        }

        /// <summary>
        /// Holds the exception status the caused this event to be thrown.
        /// </summary>
        public Exception ExceptionStatus
        {
            get
            {
                return (ex);
            }
        }
    }
}
