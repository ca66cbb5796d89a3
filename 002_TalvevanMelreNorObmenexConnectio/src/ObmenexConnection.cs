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
        // request expecting none), byte 1 the function code, then the payload, big-endian.
        //
        // 0x01 identity  request 01 01
        //                reply   02 01 hardwareId firmwareId releaseVersion prototypeVersion
        //                        buildNumber serialNumber(4) dateCode(2) flags
        //                        partNumber(length byte + ASCII) name(length byte + ASCII)
        private const byte cFRAME_TYPE_REQUEST = 0x01;
        private const byte cFUNCTION_IDENTITY = 0x01;

        #endregion Function codes

        #region Private variables

        private readonly IObmenexLink link;
        private readonly object sync = new object();
        private readonly Dictionary<uint, PendingRequest> pendingRequests = new Dictionary<uint, PendingRequest>();

        /// <summary>
        /// Devices that answered discovery, by bus address.
        /// </summary>
        private readonly Dictionary<Int32, ObmenexEventArgs> devicesOnBus = new Dictionary<Int32, ObmenexEventArgs>();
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

        public void GetDeviceClasses(DeviceType deviceType, Int32 zone, DeviceClassesResponse deviceClassesResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId, ClassInstanceResponse classInstanceResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId, ClassMembersResponse classMembersResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId, ClassNameResponse classNameResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetAllAttributesResponse getAllAttributesResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, GetSetValueResponse getValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value, GetSetValueResponse setValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value, GetSetValueResponse setValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value, GetSetValueResponse setValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value, GetSetValueResponse setValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, List<Int32> value, GetSetValueResponse setValueResponseCallback)
        {
            throw new NotImplementedException();
        }

        public bool GetMultipleSupported(DeviceType deviceType, Int32 zone)
        {
            throw new NotImplementedException();
        }

        public void GetMultipleMembersAttributes(DeviceType deviceType, Int32 zone, List<Cmi> members, List<AttributeId> attributes, GetMultipleAttributesResponse getMultipleAttributesResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetUiPageInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, UiPageInfoResponse uiPageInfoResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetUiMenuInfo(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 pageId, UiMenuInfoResponse uiMenuInfoResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void GetMenuElements(DeviceType deviceType, Int32 zone, Int32 interfaceSet, Int32 menuId, Int32 menuInstance, MenuElementsResponse menuElementsResponseCallback)
        {
            throw new NotImplementedException();
        }

        public bool GetConsumerDataSupported(DeviceType deviceType, Int32 zone)
        {
            throw new NotImplementedException();
        }

        public void GetConsumerData(DeviceType deviceType, Int32 zone, Int32 functionBlock, Int32 startingInstance, ConsumerDataResponse consumerDataResponseCallback)
        {
            throw new NotImplementedException();
        }

        public void ResetDevice(DeviceType deviceType, Int32 zone, DeviceResetCallback callback)
        {
            throw new NotImplementedException();
        }

        public void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber)
        {
            throw new NotImplementedException();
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
            ObmenexEventArgs leftBus = null;

            lock (sync)
            {
                if (!pendingRequests.TryGetValue(transactionId, out request)) return;

                pendingRequests.Remove(transactionId);

                Int32 address = BusAddress.GetAddress(request.deviceType, request.zone);
                if (frameType != ObmenexLinkFrameType.Reply && devicesOnBus.TryGetValue(address, out leftBus))
                    devicesOnBus.Remove(address);
            }

            if (leftBus != null && DeviceLeftBus != null) DeviceLeftBus(this, leftBus);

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

            lock (sync) devicesOnBus[BusAddress.GetAddress(deviceType, zone)] = e;

            if (DeviceJoinedBus != null) DeviceJoinedBus(this, e);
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
