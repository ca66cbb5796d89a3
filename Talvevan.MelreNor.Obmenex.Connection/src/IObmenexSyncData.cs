using System;
using System.Collections.Generic;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// Blocking counterpart of IObmenexData: the same queries return their results instead of taking
    /// a callback. It has no BusClosed or BusClosing events, no performance queries and no
    /// multiple-value, UI or consumer-data queries.
    /// </summary>
    public interface IObmenexSyncData
    {
        #region Public attributes

        /// <summary>
        /// Event generated when a device joins the bus.  This can be occur during a device discovery,
        /// because the user attempted an open or close of a door, or because a new device has been
        /// turned on or was a new device has been added to the bank.
        /// </summary>
        event ObmenexEventHandler DeviceJoinedBus;

        /// <summary>
        /// Event generated when a device leaves the bus.  Occurs when a device doesn't respond within
        /// a reasonable amount of time, generally an exception is also generated when read that
        /// discovered the device not on line.
        /// </summary>
        event ObmenexEventHandler DeviceLeftBus;

        /// <summary>
        /// Called when a device actually returns that it's not on the bus.  This generally doesn't happen
        /// hopefully this request will go away at some time.
        /// </summary>
        event ObmenexEventHandler DeviceNotOnBus;


        #endregion Public attributes

        /// <summary>
        /// Used to determine what devices are on the bus.  This method is called by Bus Utilities.
        /// </summary>
        /// <param name="deviceType">can be CONTROLLER, CMI or DISPLAY</param>
        /// <param name="startingZone">zone to start, normally 0</param>
        /// <param name="endingZone">zone to stop, normally 8 or 3 for controller</param>
        void DiscoverDevices(DeviceType deviceType, Int32 startingZone, Int32 endingZone);

        /// Close a obmenex interface
        void Close();

        /// <summary>
        /// Check to see if the obmenex interface is open.
        /// </summary>
        bool IsOpen();

        #region Device Discovery

        List<Int32> GetDeviceClasses(DeviceType deviceType, Int32 zone);

        List<Int32> GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId);

        /// <summary>
        /// Get the class members associated with the device class. this method is good for discovering
        /// methods supported by a device but nothing else.
        /// </summary>
        List<Int32> GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId);

        /// <summary>
        /// Returns a single id, which the callback form delivers through ClassNameResponse.
        /// </summary>
        Int32 GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId);

        #endregion Device Discovery

        #region Device getter / setter

        /// <summary>
        /// GetAllAttributes and GetValue both return ObmenexAttributes.
        /// </summary>
        ObmenexAttributes GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member);

        ObmenexAttributes GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member);

        /// <summary>
        /// The SetValue overloads return nothing and differ only in the value type.
        /// </summary>
        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, List<Int32> value);

        #endregion Device getter / setter

        /// <summary>
        /// Takes no callback, unlike ResetDevice in IObmenexData.
        /// </summary>
        void ResetDevice(DeviceType deviceType, Int32 zone);

        void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber);
    }
}
