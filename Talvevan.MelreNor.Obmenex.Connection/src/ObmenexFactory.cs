/*
 * Chooses and opens a connection to the bus over Ethernet, USB or serial, and reports which
 * interfaces and locations can be reached. Init starts a low-priority background thread that
 * initializes the Enet, Serial and Usb classes, and the connection methods do not wait for that
 * thread. GetObmenexConnection always returns an IObmenexData. It falls back to an
 * Unconnected_Connection when the interface is Unconnected or the port cannot be opened, and the
 * synchronous variants wrap that same result in ObmenexSynchronous. One shared lock object
 * serializes every port check and open, and the entry assembly's version is read once, when the
 * class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    public static class ObmenexFactory
    {
        #region Init

        /// <summary>
        /// Shared by all three interface cases of GetObmenexConnection, so only one CanOpenPort
        /// check and link construction runs at a time, whichever interface is asked for.
        /// </summary>
        private static string lockVariable = "Lock";
        private static string assemblyVersion = string.Empty;
        /// <summary>
        /// Holds the thread most recently started by Init; a second Init call starts another thread
        /// and replaces this reference.
        /// </summary>
        private static Thread backgroundInitThread;

        /// <summary>
        /// Runs once, before the first use of the class. GetEntryAssembly can return null, for
        /// example when the process was not started from a managed executable, and then Version
        /// stays an empty string.
        /// </summary>
        static ObmenexFactory()
        {
            Assembly myAssembly = Assembly.GetEntryAssembly();
            if (myAssembly != null)
            {
                assemblyVersion = myAssembly.GetName().Version.ToString( 2 );
            }
        }

        /// <summary>
        /// Initializes the connection library in a background thread.
        /// </summary>
        public static void Init()
        {
            // Init returns as soon as the thread starts; because the thread is a background
            // thread, it does not keep the process alive at exit.
            backgroundInitThread = new Thread( new ThreadStart( initialization ) );
            backgroundInitThread.Name = "Obmenex Factory Initialization Thread";
            backgroundInitThread.IsBackground = true;
            backgroundInitThread.Priority = ThreadPriority.Lowest;
            backgroundInitThread.Start();
        }

        private static void initialization()
        {
            Enet.Init();
            // Serial is initialized only when either file is found. A bare file name is resolved
            // against the current working directory, not the folder of the assembly.
            if (File.Exists( "SerialLink64.dll" ) || File.Exists( "SerialLink.dll" )) Serial.Init();
            Usb.Init();
        }

        #endregion

        public static IObmenexData GetObmenexConnection( ObmenexLocation myLocation )
        {
            return GetObmenexConnection( myLocation.Interface, myLocation.Location );
        }

        public static IObmenexData GetObmenexConnection( InterfaceType myInterface, String location )
        {
            // Starts as the placeholder, so every path that does not open a link returns it,
            // including Unconnected and any enum value without a case.
            IObmenexData wData = new Unconnected_Connection();
            IObmenexLink wLink = null;

            switch (myInterface)
            {
                case InterfaceType.Enet:
                    lock (lockVariable)
                    {
                        if (Enet.CanOpenPort( location ))
                        {
                            wLink = new Enet( location );
                            // Only the Ethernet case checks IsOpen after construction; a link that
                            // did not open is dropped and the placeholder is returned.
                            if (wLink.IsOpen)
                            {
                                wData = new ObmenexConnection( wLink );
                            }
                            else
                            {
                                wLink = null;
                            }
                        }
                    }
                    break;

                case InterfaceType.Usb:
                    lock (lockVariable)
                    {
                        if (Usb.CanOpenPort( location ))
                        {
                            wLink = new Usb( location );
                            // Once CanOpenPort succeeds, the USB link is wrapped without the
                            // IsOpen check that Enet gets.
                            wData = new ObmenexConnection( wLink );
                        }
                    }

                    break;

                case InterfaceType.Serial:
                    lock (lockVariable)
                    {
                        if (Serial.CanOpenPort( location ))
                        {
                            wLink = new Serial( location );
                            // Serial, like Usb, is wrapped without checking IsOpen.
                            wData = new ObmenexConnection( wLink );
                        }
                    }

                    break;

                case InterfaceType.Unconnected:
                    break;
            }

            return wData;
        }
        
        public static IObmenexSyncData GetObmenexSyncConnection( ObmenexLocation myLocation )
        {
            return GetObmenexSyncConnection( myLocation.Interface, myLocation.Location );
        }

        public static IObmenexSyncData GetObmenexSyncConnection( InterfaceType myInterface, String location )
        {
            // The placeholder is wrapped as well, so the synchronous result is never null even
            // when no link opened.
            return new ObmenexSynchronous( GetObmenexConnection( myInterface, location ) );
        }

        public static List<ObmenexLocation> AvailableLocations( InterfaceType desiredInterface )
        {
            List<ObmenexLocation> locationList;

            switch (desiredInterface)
            {
                case InterfaceType.Enet:
                    locationList = Enet.AvailableLocations();
                    break;

                case InterfaceType.Usb:
                    locationList = Usb.AvailableLocations();
                    break;

                case InterfaceType.Serial:
                    locationList = Serial.AvailableLocations();
                    break;

                // Unconnected and any other value get a new empty list rather than null.
                case InterfaceType.Unconnected:
                default:
                    locationList = new List<ObmenexLocation>();
                    break;
            }

            return locationList;
        }

        public static List<ObmenexInterface> AvailableInterfaces()
        {
            List<ObmenexInterface> availableInterfaces = new List<ObmenexInterface>();

            // Uses the same file check as initialization, so Serial is asked for locations only
            // when one of its files is present. Interfaces are listed in the order Serial, USB,
            // Ethernet, and each appears only when it has at least one location.
            if ((File.Exists( "SerialLink64.dll" ) || File.Exists( "SerialLink.dll" )) && Serial.AvailableLocations().Count > 0)
            {
                availableInterfaces.Add( new ObmenexInterface( InterfaceType.Serial, "Serial" ) );
            }

            if (Usb.AvailableLocations().Count > 0)
            {
                availableInterfaces.Add( new ObmenexInterface( InterfaceType.Usb, "USB" ) );
            }

            if (Enet.AvailableLocations().Count > 0)
            {
                availableInterfaces.Add( new ObmenexInterface( InterfaceType.Enet, "Ethernet" ) );
            }

            return availableInterfaces;
        }

        /// <summary>
        /// The major.minor version of the entry assembly, or an empty string when there was no
        /// entry assembly.
        /// </summary>
        public static String Version
        {
            get { return assemblyVersion; }
        }
    }
}
