using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Sockets;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// Ethernet link: a TCP connection to "host:port", framed as StreamLink describes. The
    /// locations offered come from the EnetLocations setting of the program's configuration file,
    /// several separated by ';'.
    /// </summary>
    public class Enet : StreamLink
    {
        /// <summary>
        /// Connects at once; when the connection is refused the link stays closed.
        /// </summary>
        public Enet(string location) : base(InterfaceType.Enet, location)
        {
            string host;
            Int32 port;

            if (!TryParse(location, out host, out port)) return;

            TcpClient client = new TcpClient();

            try
            {
                client.Connect(host, port);
                client.NoDelay = true;
                Start(client.GetStream(), client);
            }
            catch (SocketException)
            {
                client.Close();
            }
        }

        public static void Init()
        {
        }

        /// <summary>
        /// True for a location of the form host:port.
        /// </summary>
        internal static bool CanOpenPort(string location)
        {
            string host;
            Int32 port;

            return TryParse(location, out host, out port);
        }

        internal static List<ObmenexLocation> AvailableLocations()
        {
            List<ObmenexLocation> availableLocations = new List<ObmenexLocation>();
            string setting = ConfigurationManager.AppSettings["EnetLocations"];

            if (setting != null)
            {
                foreach (string location in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    availableLocations.Add(new ObmenexLocation(InterfaceType.Enet, location.Trim(), location.Trim()));
                }
            }

            return availableLocations;
        }

        private static bool TryParse(string location, out string host, out Int32 port)
        {
            Int32 colon = location.LastIndexOf(':');

            host = colon > 0 ? location.Substring(0, colon) : null;
            port = 0;

            return host != null && Int32.TryParse(location.Substring(colon + 1), out port) && port > 0 && port < 65536;
        }
    }
}
