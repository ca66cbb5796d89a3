using System;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// The one mapping between a device's type and zone and its bus address, shared by every link.
    /// </summary>
    internal static class BusAddress
    {
        /// <summary>
        /// Maps a device and zone to a bus address. For zone 1: Controller gives 4, Cmi gives 12,
        /// MelreNor gives 0 and other types give 16. BroadCast gives 0.
        /// </summary>
        internal static Int32 GetAddress(DeviceType deviceType, Int32 zone)
        {
            Int32 address = 0;

            switch (deviceType)
            {
                case DeviceType.BroadCast:
                    break;

                case DeviceType.Controller:
                    address = zone + 3;
                    break;

                case DeviceType.MelreNor:
                    address = zone - 1;
                    break;

                case DeviceType.Cmi:       
                    address = zone + 11;     
                    break;

                default:
                    address = zone + 15;
                    break;
            }

            return address;
        }

        /// <summary>
        /// Address ranges are 0..3, 4..11, 12..15 and 16 up. Address 4 gives zone 1, 12 gives zone
        /// 1 and 20 gives zone 5.
        /// </summary>
        internal static Int32 GetZone(Int32 address)
        {
            Int32 zone;

            if (address <= 3)
                zone = address;
            else if (address <= 11)
                zone = address - 3;
            else if (address <= 15)
                zone = address - 11;
            else
                zone = address - 15;

            return zone;
        }

        /// <summary>
        /// Uses the same ranges as GetZone; change both together.
        /// </summary>
        internal static DeviceType GetDeviceType(Int32 address)
        {
            DeviceType       deviceType;

            if (address <= 3)
                deviceType = DeviceType.MelreNor;
            else if (address <= 11)
                deviceType = DeviceType.Controller;
            else if (address <= 15)
                deviceType = DeviceType.Cmi;
            else
                deviceType = DeviceType.BroadCast;

            return deviceType;
        }
    }
}
