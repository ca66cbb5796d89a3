using System;
using System.Collections.Generic;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    #region Enumerations

    /// <summary>
    /// Kind of module on the bus; with the zone it gives the bus address (see BusAddress).
    /// </summary>
    public enum DeviceType
    {
        MelreNor,
        Controller,
        Cmi,
        ANY,
        BroadCast,
    }

    /// <summary>
    /// The link a connection runs over.
    /// </summary>
    public enum InterfaceType
    {
        Serial,
        Usb,
        Enet,
        Unconnected,
    }

    public enum CallbackStatus
    {
        Success,
        Timeout,
    }

    /// <summary>
    /// How a member's value is carried, one per SetValue form.
    /// </summary>
    public enum DataRepresentation
    {
        Integer,
        Float,
        String,
        Cmi,
        IntegerList,
    }

    /// <summary>
    /// The attributes a member may report, each with a value of its own.
    /// </summary>
    public enum AttributeId
    {
        Value,
        Name,
        Units,
        Minimum,
        Maximum,
    }

    #endregion Enumerations

    #region Event arguments and status

    /// <summary>
    /// A device as it announced itself, or the bus that closed. The fields are filled from the
    /// identity reply of DiscoverDevices.
    /// </summary>
    public class ObmenexEventArgs : EventArgs
    {
        public DeviceType deviceType;
        public Int32 zone;
        public InterfaceType busInterfaceType;
        public byte hardwareId;
        public byte firmwareId;
        public byte releaseVersion;
        public byte prototypeVersion;
        public byte buildNumber;
        public UInt32 serialNumber;
        /// <summary>
        /// Year and week as decimal pairs: 2317 is week 17 of 2023.
        /// </summary>
        public Int32 dateCode;
        public string partNumber;
        public string name;
    }

    public delegate void ObmenexEventHandler(object sender, ObmenexEventArgs e);

    /// <summary>
    /// How a request ended, handed to its callback.
    /// </summary>
    public class CallbackStatusInfo
    {
        public CallbackStatusInfo(CallbackStatus status)
        {
            Status = status;
        }

        public CallbackStatus Status { get; private set; }
    }

    #endregion Event arguments and status

    #region Values

    /// <summary>
    /// Names one member of one instance of a device class.
    /// </summary>
    public class Cmi
    {
        public Cmi(Int32 classId, Int32 instance, Int32 member)
        {
            ClassId = classId;
            Instance = instance;
            Member = member;
        }

        public Int32 ClassId { get; private set; }

        public Int32 Instance { get; private set; }

        public Int32 Member { get; private set; }

        /// <summary>
        /// class.instance.member, for example 1.2.3.
        /// </summary>
        public override string ToString()
        {
            return ClassId + "." + Instance + "." + Member;
        }
    }

    /// <summary>
    /// A member's attributes as the device reports them, by AttributeId. Value and Representation
    /// come from the Value attribute, when it was asked for.
    /// </summary>
    public class ObmenexAttributes
    {
        public ObmenexAttributes(Cmi member)
        {
            Member = member;
            Attributes = new Dictionary<AttributeId, object>();
        }

        public Cmi Member { get; private set; }

        /// <summary>
        /// Each value is an Int64, Single, string, Cmi or List of Int32, as its DataRepresentation
        /// says.
        /// </summary>
        public Dictionary<AttributeId, object> Attributes { get; private set; }

        public DataRepresentation Representation { get; internal set; }

        public object Value
        {
            get
            {
                object value;
                Attributes.TryGetValue(AttributeId.Value, out value);
                return value;
            }
        }
    }

    #endregion Values

    #region Callbacks

    /// <summary>
    /// Called once for each request sent with ObmenexConnection.SendFrame that expects a reply:
    /// Adu is the reply on Success and null on Timeout.
    /// </summary>
    public delegate void SendFrameResponse(byte[] Adu, CallbackStatusInfo statusInfo);

    public delegate void DeviceClassesResponse(DeviceType deviceType, Int32 zone, List<Int32> classIds, CallbackStatusInfo statusInfo);

    public delegate void ClassInstanceResponse(DeviceType deviceType, Int32 zone, Int32 classId, List<Int32> instances, CallbackStatusInfo statusInfo);

    public delegate void ClassMembersResponse(DeviceType deviceType, Int32 zone, Int32 classId, List<Int32> members, CallbackStatusInfo statusInfo);

    public delegate void ClassNameResponse(DeviceType deviceType, Int32 zone, Int32 classId, Int32 nameId, CallbackStatusInfo statusInfo);

    public delegate void GetAllAttributesResponse(DeviceType deviceType, Int32 zone, ObmenexAttributes attributes, CallbackStatusInfo statusInfo);

    public delegate void GetSetValueResponse(DeviceType deviceType, Int32 zone, ObmenexAttributes value, CallbackStatusInfo statusInfo);

    public delegate void GetMultipleAttributesResponse(DeviceType deviceType, Int32 zone, List<ObmenexAttributes> attributes, CallbackStatusInfo statusInfo);

    public delegate void UiPageInfoResponse(DeviceType deviceType, Int32 zone, Int32 interfaceSet, List<Int32> pageIds, CallbackStatusInfo statusInfo);

    public delegate void UiMenuInfoResponse(DeviceType deviceType, Int32 zone, Int32 pageId, List<Int32> menuIds, CallbackStatusInfo statusInfo);

    public delegate void MenuElementsResponse(DeviceType deviceType, Int32 zone, Int32 menuId, Int32 menuInstance, List<Cmi> elements, CallbackStatusInfo statusInfo);

    public delegate void ConsumerDataResponse(DeviceType deviceType, Int32 zone, Int32 functionBlock, List<ObmenexAttributes> data, CallbackStatusInfo statusInfo);

    public delegate void DeviceResetCallback(DeviceType deviceType, Int32 zone, CallbackStatusInfo statusInfo);

    #endregion Callbacks
}
