/*
 * Carries a progress or status text to event handlers; ToString returns the same text so the args
 * can be logged or shown directly.
 */
using System;

namespace Talvevan.FlashLoader
{
    public class StatusEventArgs : EventArgs
    {
        string message;

        public StatusEventArgs(string Message)
        {
            message = Message;
        }

        public string Message
        {
            get
            {
                return (message);
            }
        }

        public override string ToString()
        {
            return (message);
        }
    }
}
