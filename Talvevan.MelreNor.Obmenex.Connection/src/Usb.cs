using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// USB adapter that shows up as a serial (COM) port, framed as StreamLink describes. The
    /// location is the port name.
    /// </summary>
    public class Usb : StreamLink
    {
        private const Int32 cBAUD_RATE = 115200;

        /// <summary>
        /// How long one read waits, so that the read thread sees a closed link.
        /// </summary>
        private const Int32 cREAD_TIMEOUT_MS = 100;

        /// <summary>
        /// Opens the port at once; when it cannot be opened the link stays closed.
        /// </summary>
        public Usb(string location) : base(InterfaceType.Usb, location)
        {
            SerialPort port = new SerialPort(location, cBAUD_RATE);
            port.ReadTimeout = cREAD_TIMEOUT_MS;

            if (TryOpen(port)) Start(port.BaseStream, port);
        }

        public static void Init()
        {
        }

        /// <summary>
        /// True when the port can be opened now; it is closed again at once.
        /// </summary>
        internal static bool CanOpenPort(string location)
        {
            using (SerialPort port = new SerialPort(location, cBAUD_RATE))
            {
                return TryOpen(port);
            }
        }

        internal static List<ObmenexLocation> AvailableLocations()
        {
            List<ObmenexLocation> availableLocations = new List<ObmenexLocation>();

            foreach (string port in SerialPort.GetPortNames())
            {
                availableLocations.Add(new ObmenexLocation(InterfaceType.Usb, port, port));
            }

            return availableLocations;
        }

        private static bool TryOpen(SerialPort port)
        {
            try
            {
                port.Open();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
            {
                port.Dispose();
                return false;
            }
        }
    }
}
