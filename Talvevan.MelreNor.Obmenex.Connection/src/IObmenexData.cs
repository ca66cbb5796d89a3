using System;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    #region Delegates

    /// <summary>
    /// Delegate used to callback obmenex_connection class methods
    /// when a obmenex interface class is created.
    /// </summary>
    public delegate void DeviceChanged(bool deviceAdded);

    #endregion Delegateds

    /// <summary>
    /// Callback form of device access. Each query returns void and reports through the callback
    /// passed as its last argument. IObmenexSyncData returns the same results directly.
    /// </summary>
    public interface IObmenexData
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

        /// <summary>
        /// Paired with BusClosing. This interface exposes both events and IObmenexSyncData exposes
        /// neither.
        /// </summary>
        event ObmenexEventHandler BusClosed;

        event ObmenexEventHandler BusClosing;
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

        #region Performance Queries

        /// <summary>
        /// Total number of transactions on the bus that are currently pending.
        /// </summary>
        Int32 TotalPendingRequests { get;  }

        /// <summary>
        /// Given in whole milliseconds, as an Int32.
        /// </summary>
        Int32 TypicalRequestTimeInMilliseconds { get; }

        #endregion Performance Queries

        #region Device Discovery

        void GetDeviceClasses(DeviceType deviceType, Int32 zone, DeviceClassesResponse deviceClassesResponseCallback);

        void GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId, ClassInstanceResponse classInstanceResponseCallback);

        /// <summary>
        /// Get the class members associated with the device class, this method is good for discovering
        /// methods supported by a device but nothing else.
        /// </summary>
        void GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId, ClassMembersResponse classMembersResponseCallback);

        void GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId, ClassNameResponse classNameResponseCallback);

        #endregion Device Discovery

        #region Device getter / setter

        void GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetAllAttributesResponse getAllAttributesResponseCallback);

        void GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetSetValueResponse getValueResponseCallback);

        /// <summary>
        /// The SetValue overloads differ only in the value type, and every form also passes
        /// dataType.
        /// </summary>
        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value, GetSetValueResponse setValueResponseCallback);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value, GetSetValueResponse setValueResponseCallback);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value, GetSetValueResponse setValueResponseCallback);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value, GetSetValueResponse setValueResponseCallback);

        void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, System.Collections.Generic.List<Int32> value, GetSetValueResponse setValueResponseCallback);

        #endregion Device getter / setter

        #region Get Multiple Values

        /// <summary>
        /// Returns its answer directly as a bool, while GetMultipleMembersAttributes below reports
        /// through its callback.
        /// </summary>
        bool GetMultipleSupported(DeviceType deviceType, Int32 zone);

        void GetMultipleMembersAttributes(DeviceType deviceType, Int32 zone, System.Collections.Generic.List<Cmi> members, System.Collections.Generic.List<AttributeId> attributes, GetMultipleAttributesResponse getMultipleAttributesResponseCallback);

        #endregion Get Multiple Values

        #region Get User Display / Interface Information

        /// <summary>
        /// Each UI query takes an interfaceSet. The menu queries also need a page id or a menu id
        /// and instance.
        /// </summary>
        void GetUiPageInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, UiPageInfoResponse uiPageInfoResponseCallback);

        void GetUiMenuInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 pageId, UiMenuInfoResponse uiMenuInfoResponseCallback);

        void GetMenuElements(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 menuId, Int32 menuInstance, MenuElementsResponse menuElementsResponseCallback);

        #endregion Get User Display / Interface Information

        #region Get / Process Consumer Data

        /// <summary>
        /// Returns directly, like GetMultipleSupported, while GetConsumerData reports through its
        /// callback.
        /// </summary>
        bool GetConsumerDataSupported(DeviceType deviceType, Int32 zone);

        void GetConsumerData(DeviceType deviceType, Int32 zone, Int32 functionBlock, Int32 startingInstance, ConsumerDataResponse consumerDataResponseCallback);

        #endregion Get / Process Consumer Data

        void ResetDevice(DeviceType deviceType, Int32 zone, DeviceResetCallback callback);

        /// <summary>
        /// Takes no callback, unlike ResetDevice.
        /// </summary>
        void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber);
    }
}
