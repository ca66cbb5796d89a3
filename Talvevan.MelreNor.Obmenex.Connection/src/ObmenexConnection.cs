using System;
using System.Collections.Generic;
using System.Text;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// IObmenexData over one IObmenexLink. Each request goes down the link with a transaction id of
    /// its own; the link hands back the matching reply, or a ReplyTimeout, and the request's
    /// callback gets it with the deviceType and zone that were asked for.
    /// </summary>
    public class ObmenexConnection : IObmenexData
    {
        #region Function codes

        // Frames: byte 0 is the frame type (0x01 request expecting a reply, 0x02 reply, 0x03
        // request expecting none), byte 1 the function code, then the payload, big-endian. Ids
        // (class, instance, member, interface set, page, menu, function block, zone) are 2 bytes,
        // counts 1 byte. A value is its DataRepresentation byte (Integer 0, Float 1, String 2,
        // Cmi 3, IntegerList 4) then Integer: 8 bytes; Float: 4 bytes IEEE 754; String: length +
        // ASCII; Cmi: class instance member; IntegerList: count + 4 bytes each. A member record is
        // class instance member, a count, then each attribute as its AttributeId byte (Value 0,
        // Name 1, Units 2, Minimum 3, Maximum 4) and its value.
        //
        // code  request payload                          reply payload
        // 0x01  -                                        hardwareId firmwareId releaseVersion
        //                                                prototypeVersion buildNumber serialNumber(4)
        //                                                dateCode(2) flags partNumber(length + ASCII)
        //                                                name(length + ASCII); flags bit 0: multiple
        //                                                attributes supported, bit 1: consumer data
        // 0x02  -                                        count, class ids
        // 0x03  class                                    count, instances
        // 0x04  class instance member                    member record with Value (read value)
        // 0x05  class instance member value              member record with the new Value
        // 0x06  class                                    count, member ids
        // 0x07  class                                    name id
        // 0x08  class instance member                    member record with every attribute
        // 0x09  count, Cmis; count, AttributeId bytes    count, member records with those attributes
        // 0x0A  interfaceSet                             count, page ids
        // 0x0B  interfaceSet page                        count, menu ids
        // 0x0C  interfaceSet menu menuInstance           count, element Cmis
        // 0x0D  functionBlock startingInstance           count, member records with Value
        // 0x0E  -                                        - (device reset)
        // 0x0F  newZone, expecting no reply              none
        private const byte cFRAME_TYPE_REQUEST = 0x01;
        private const byte cFRAME_TYPE_REQUEST_NO_REPLY = 0x03;
        private const byte cFUNCTION_IDENTITY = 0x01;
        private const byte cFUNCTION_DEVICE_CLASSES = 0x02;
        private const byte cFUNCTION_CLASS_INSTANCES = 0x03;
        private const byte cFUNCTION_GET_VALUE = 0x04;
        private const byte cFUNCTION_SET_VALUE = 0x05;
        private const byte cFUNCTION_CLASS_MEMBERS = 0x06;
        private const byte cFUNCTION_CLASS_NAME = 0x07;
        private const byte cFUNCTION_ALL_ATTRIBUTES = 0x08;
        private const byte cFUNCTION_MULTIPLE_ATTRIBUTES = 0x09;
        private const byte cFUNCTION_UI_PAGES = 0x0A;
        private const byte cFUNCTION_UI_MENUS = 0x0B;
        private const byte cFUNCTION_MENU_ELEMENTS = 0x0C;
        private const byte cFUNCTION_CONSUMER_DATA = 0x0D;
        private const byte cFUNCTION_RESET = 0x0E;
        private const byte cFUNCTION_CHANGE_ZONE = 0x0F;

        private const byte cFLAG_MULTIPLE_SUPPORTED = 0x01;
        private const byte cFLAG_CONSUMER_DATA_SUPPORTED = 0x02;

        #endregion Function codes

        #region Private variables

        private readonly IObmenexLink link;
        private readonly object sync = new object();
        private readonly Dictionary<uint, PendingRequest> pendingRequests = new Dictionary<uint, PendingRequest>();

        /// <summary>
        /// Devices that answered discovery, by bus address.
        /// </summary>
        private readonly Dictionary<Int32, DeviceOnBus> devicesOnBus = new Dictionary<Int32, DeviceOnBus>();
        private uint lastTransactionId = 0;

        #endregion Private variables

        public ObmenexConnection(IObmenexLink link)
        {
            this.link = link;
            link.RegisterReceivedPacketMethod(new ReceivedPacket(PacketReceived));
        }

        #region Public attributes

        public event ObmenexEventHandler DeviceJoinedBus;

        public event ObmenexEventHandler DeviceLeftBus;

        public event ObmenexEventHandler DeviceNotOnBus;

        public event ObmenexEventHandler BusClosed;

        public event ObmenexEventHandler BusClosing;

        #endregion Public attributes

        /// <summary>
        /// Sends one ADU. A request expecting a reply calls callback once, with the reply or with
        /// Timeout; any other frame gets no callback.
        /// </summary>
        public void SendFrame(DeviceType deviceType, Int32 zone, ObmenexLinkFrameType linkFrameType, byte[] adu, SendFrameResponse callback)
        {
            uint transactionId;

            lock (sync)
            {
                transactionId = ++lastTransactionId;

                if (linkFrameType == ObmenexLinkFrameType.RequestExpectingReply || linkFrameType == ObmenexLinkFrameType.PingingDevice)
                    pendingRequests[transactionId] = new PendingRequest(deviceType, zone, callback);
            }

            link.SendPacket(deviceType, zone, linkFrameType, adu, transactionId);
        }

        /// <summary>
        /// Asks each zone for its identity and returns at once: DeviceJoinedBus follows for each
        /// device that answers, DeviceNotOnBus for each zone that stays silent.
        /// </summary>
        public void DiscoverDevices(DeviceType deviceType, Int32 startingZone, Int32 endingZone)
        {
            for (Int32 zone = startingZone; zone <= endingZone; zone++)
            {
                Int32 askedZone = zone;

                SendFrame(deviceType, zone, ObmenexLinkFrameType.RequestExpectingReply, new byte[] { cFRAME_TYPE_REQUEST, cFUNCTION_IDENTITY },
                    delegate(byte[] adu, CallbackStatusInfo statusInfo) { IdentityReceived(deviceType, askedZone, adu, statusInfo); });
            }
        }

        /// <summary>
        /// Raises BusClosing, closes the link, then raises BusClosed.
        /// </summary>
        public void Close()
        {
            ObmenexEventArgs e = new ObmenexEventArgs();
            e.busInterfaceType = link.BusInterfaceType;

            if (BusClosing != null) BusClosing(this, e);

            link.Close(true);

            if (BusClosed != null) BusClosed(this, e);
        }

        public bool IsOpen()
        {
            return link.IsOpen;
        }

        #region Performance Queries

        public Int32 TotalPendingRequests
        {
            get { lock (sync) return pendingRequests.Count; }
        }

        public Int32 TypicalRequestTimeInMilliseconds
        {
            get { return (Int32)link.TypicalTimePerQueueItem.TotalMilliseconds; }
        }

        #endregion Performance Queries

        #region Device object model

        // Each query is one request; its callback gets the decoded answer with Success, or null
        // (0 for a class name) with Timeout.

        public void GetDeviceClasses(DeviceType deviceType, Int32 zone, DeviceClassesResponse deviceClassesResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_DEVICE_CLASSES),
                (reply, status) => deviceClassesResponseCallback(deviceType, zone, reply == null ? null : reply.Ids(), status));
        }

        public void GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId, ClassInstanceResponse classInstanceResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_CLASS_INSTANCES).Id(classId),
                (reply, status) => classInstanceResponseCallback(deviceType, zone, classId, reply == null ? null : reply.Ids(), status));
        }

        public void GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId, ClassMembersResponse classMembersResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_CLASS_MEMBERS).Id(classId),
                (reply, status) => classMembersResponseCallback(deviceType, zone, classId, reply == null ? null : reply.Ids(), status));
        }

        public void GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId, ClassNameResponse classNameResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_CLASS_NAME).Id(classId),
                (reply, status) => classNameResponseCallback(deviceType, zone, classId, reply == null ? 0 : reply.Id(), status));
        }

        public void GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetAllAttributesResponse getAllAttributesResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_ALL_ATTRIBUTES).Id(classId).Id(instance).Id(member),
                (reply, status) => getAllAttributesResponseCallback(deviceType, zone, reply == null ? null : reply.Attributes(), status));
        }

        public void GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetSetValueResponse getValueResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_GET_VALUE).Id(classId).Id(instance).Id(member),
                (reply, status) => getValueResponseCallback(deviceType, zone, reply == null ? null : reply.Attributes(), status));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value, GetSetValueResponse setValueResponseCallback)
        {
            SetAnyValue(deviceType, zone, classId, instance, member, dataType, value, setValueResponseCallback);
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value, GetSetValueResponse setValueResponseCallback)
        {
            SetAnyValue(deviceType, zone, classId, instance, member, dataType, value, setValueResponseCallback);
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value, GetSetValueResponse setValueResponseCallback)
        {
            SetAnyValue(deviceType, zone, classId, instance, member, dataType, value, setValueResponseCallback);
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value, GetSetValueResponse setValueResponseCallback)
        {
            SetAnyValue(deviceType, zone, classId, instance, member, dataType, value, setValueResponseCallback);
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, List<Int32> value, GetSetValueResponse setValueResponseCallback)
        {
            SetAnyValue(deviceType, zone, classId, instance, member, dataType, value, setValueResponseCallback);
        }

        /// <summary>
        /// From the flags of the device's identity reply; false for a device not discovered.
        /// </summary>
        public bool GetMultipleSupported(DeviceType deviceType, Int32 zone)
        {
            return HasFlag(deviceType, zone, cFLAG_MULTIPLE_SUPPORTED);
        }

        public void GetMultipleMembersAttributes(DeviceType deviceType, Int32 zone, List<Cmi> members, List<AttributeId> attributes, GetMultipleAttributesResponse getMultipleAttributesResponseCallback)
        {
            PayloadWriter request = Request(cFUNCTION_MULTIPLE_ATTRIBUTES).Count(members.Count);
            foreach (Cmi member in members) request.Cmi(member);
            request.Count(attributes.Count);
            foreach (AttributeId attribute in attributes) request.Count((Int32)attribute);

            Query(deviceType, zone, request,
                (reply, status) => getMultipleAttributesResponseCallback(deviceType, zone, reply == null ? null : reply.AttributesList(), status));
        }

        public void GetUiPageInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, UiPageInfoResponse uiPageInfoResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_UI_PAGES).Id(interfaceSet),
                (reply, status) => uiPageInfoResponseCallback(deviceType, zone, interfaceSet, reply == null ? null : reply.Ids(), status));
        }

        public void GetUiMenuInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 pageId, UiMenuInfoResponse uiMenuInfoResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_UI_MENUS).Id(interfaceSet).Id(pageId),
                (reply, status) => uiMenuInfoResponseCallback(deviceType, zone, pageId, reply == null ? null : reply.Ids(), status));
        }

        public void GetMenuElements(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 menuId, Int32 menuInstance, MenuElementsResponse menuElementsResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_MENU_ELEMENTS).Id(interfaceSet).Id(menuId).Id(menuInstance),
                (reply, status) => menuElementsResponseCallback(deviceType, zone, menuId, menuInstance, reply == null ? null : reply.Cmis(), status));
        }

        /// <summary>
        /// From the flags of the device's identity reply; false for a device not discovered.
        /// </summary>
        public bool GetConsumerDataSupported(DeviceType deviceType, Int32 zone)
        {
            return HasFlag(deviceType, zone, cFLAG_CONSUMER_DATA_SUPPORTED);
        }

        public void GetConsumerData(DeviceType deviceType, Int32 zone, Int32 functionBlock, Int32 startingInstance, ConsumerDataResponse consumerDataResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_CONSUMER_DATA).Id(functionBlock).Id(startingInstance),
                (reply, status) => consumerDataResponseCallback(deviceType, zone, functionBlock, reply == null ? null : reply.AttributesList(), status));
        }

        public void ResetDevice(DeviceType deviceType, Int32 zone, DeviceResetCallback callback)
        {
            Query(deviceType, zone, Request(cFUNCTION_RESET), (reply, status) => callback(deviceType, zone, status));
        }

        /// <summary>
        /// The device answers nothing; a device discovered at the current zone is known at the new
        /// one from then on.
        /// </summary>
        public void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber)
        {
            byte[] request = new PayloadWriter(cFRAME_TYPE_REQUEST_NO_REPLY, cFUNCTION_CHANGE_ZONE).Id(newZoneNumber).ToArray();
            SendFrame(deviceType, currentZoneNumber, ObmenexLinkFrameType.RequestNotExpectingReply, request, null);

            lock (sync)
            {
                Int32 oldAddress = BusAddress.GetAddress(deviceType, currentZoneNumber);
                DeviceOnBus device;

                if (devicesOnBus.TryGetValue(oldAddress, out device))
                {
                    devicesOnBus.Remove(oldAddress);
                    device.joined.zone = newZoneNumber;
                    devicesOnBus[BusAddress.GetAddress(deviceType, newZoneNumber)] = device;
                }
            }
        }

        #endregion Device object model

        #region Private methods

        /// <summary>
        /// Called by the link for every reply and timeout. A frame that answers no request of this
        /// connection is dropped. A timeout from a device that had joined the bus also raises
        /// DeviceLeftBus.
        /// </summary>
        private void PacketReceived(DeviceType deviceType, Int32 sourceZone, ObmenexLinkFrameType frameType, Int32 packetLength, byte[] packet, uint transactionId)
        {
            PendingRequest request;
            DeviceOnBus leftBus = null;

            lock (sync)
            {
                if (!pendingRequests.TryGetValue(transactionId, out request)) return;

                pendingRequests.Remove(transactionId);

                Int32 address = BusAddress.GetAddress(request.deviceType, request.zone);
                if (frameType != ObmenexLinkFrameType.Reply && devicesOnBus.TryGetValue(address, out leftBus))
                    devicesOnBus.Remove(address);
            }

            if (leftBus != null && DeviceLeftBus != null) DeviceLeftBus(this, leftBus.joined);

            if (frameType == ObmenexLinkFrameType.Reply)
                request.callback(packet, new CallbackStatusInfo(CallbackStatus.Success));
            else
                request.callback(null, new CallbackStatusInfo(CallbackStatus.Timeout));
        }

        private void IdentityReceived(DeviceType deviceType, Int32 zone, byte[] adu, CallbackStatusInfo statusInfo)
        {
            ObmenexEventArgs e = new ObmenexEventArgs();
            e.deviceType = deviceType;
            e.zone = zone;
            e.busInterfaceType = link.BusInterfaceType;

            if (statusInfo.Status != CallbackStatus.Success || adu.Length < 16 || adu[1] != cFUNCTION_IDENTITY)
            {
                if (DeviceNotOnBus != null) DeviceNotOnBus(this, e);
                return;
            }

            e.hardwareId = adu[2];
            e.firmwareId = adu[3];
            e.releaseVersion = adu[4];
            e.prototypeVersion = adu[5];
            e.buildNumber = adu[6];
            e.serialNumber = (UInt32)((adu[7] << 24) | (adu[8] << 16) | (adu[9] << 8) | adu[10]);
            e.dateCode = (adu[11] << 8) | adu[12];

            Int32 index = 14;
            e.partNumber = ReadText(adu, ref index);
            e.name = ReadText(adu, ref index);

            lock (sync) devicesOnBus[BusAddress.GetAddress(deviceType, zone)] = new DeviceOnBus(e, adu[13]);

            if (DeviceJoinedBus != null) DeviceJoinedBus(this, e);
        }

        private static PayloadWriter Request(byte functionCode)
        {
            return new PayloadWriter(cFRAME_TYPE_REQUEST, functionCode);
        }

        /// <summary>
        /// Sends one object-model request; answer gets the reply to read, or null on a timeout.
        /// </summary>
        private void Query(DeviceType deviceType, Int32 zone, PayloadWriter request, Action<PayloadReader, CallbackStatusInfo> answer)
        {
            SendFrame(deviceType, zone, ObmenexLinkFrameType.RequestExpectingReply, request.ToArray(),
                delegate(byte[] adu, CallbackStatusInfo statusInfo) { answer(adu == null ? null : new PayloadReader(adu), statusInfo); });
        }

        private void SetAnyValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, object value, GetSetValueResponse setValueResponseCallback)
        {
            Query(deviceType, zone, Request(cFUNCTION_SET_VALUE).Id(classId).Id(instance).Id(member).Value(dataType, value),
                (reply, status) => setValueResponseCallback(deviceType, zone, reply == null ? null : reply.Attributes(), status));
        }

        private bool HasFlag(DeviceType deviceType, Int32 zone, byte flag)
        {
            DeviceOnBus device;

            lock (sync)
                return devicesOnBus.TryGetValue(BusAddress.GetAddress(deviceType, zone), out device) && (device.flags & flag) != 0;
        }

        /// <summary>
        /// A length byte then that many ASCII characters; index moves past them.
        /// </summary>
        private static string ReadText(byte[] adu, ref Int32 index)
        {
            Int32 length = Math.Min(adu[index], adu.Length - index - 1);
            string text = Encoding.ASCII.GetString(adu, index + 1, length);

            index += length + 1;

            return text;
        }

        #endregion Private methods

        /// <summary>
        /// A discovered device: what DeviceJoinedBus carried, and the flags byte of its identity
        /// reply.
        /// </summary>
        private class DeviceOnBus
        {
            internal readonly ObmenexEventArgs joined;
            internal readonly byte flags;

            internal DeviceOnBus(ObmenexEventArgs joined, byte flags)
            {
                this.joined = joined;
                this.flags = flags;
            }
        }

        private class PendingRequest
        {
            internal readonly DeviceType deviceType;
            internal readonly Int32 zone;
            internal readonly SendFrameResponse callback;

            internal PendingRequest(DeviceType deviceType, Int32 zone, SendFrameResponse callback)
            {
                this.deviceType = deviceType;
                this.zone = zone;
                this.callback = callback;
            }
        }
    }
}
