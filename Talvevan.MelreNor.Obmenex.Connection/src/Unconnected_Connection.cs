/*
 * Stands in for a real bus connection when no link could be opened, so ObmenexFactory can always
 * hand callers an IObmenexData. It reports itself as closed with no pending work, and it answers
 * discovery by declaring every requested zone absent. Close raises the closing events. Every
 * request that would need a device throws an ApplicationException, except the two support queries,
 * which return false, and the callback form of ResetDevice, which does nothing. The
 * DeviceJoinedBus and DeviceLeftBus events are declared for the interface but never raised here.
 */
using System;
using System.Collections.Generic;
using Talvevan.MelreNor.Obmenex;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    class Unconnected_Connection : IObmenexData
    {
        #region IObmenexInterface Members

        public event ObmenexEventHandler DeviceJoinedBus;

        public event ObmenexEventHandler DeviceLeftBus;

        public event ObmenexEventHandler DeviceNotOnBus;

        public event ObmenexEventHandler BusClosed;

        public event ObmenexEventHandler BusClosing;

        /// <summary>
        /// Answers synchronously on the calling thread with one DeviceNotOnBus event per zone from
        /// startingZone to endingZone inclusive. For example, zones 2 to 4 give three events, for
        /// zones 2, 3 and 4. If startingZone is greater than endingZone, or nobody has subscribed,
        /// nothing is raised.
        /// </summary>
        public void DiscoverDevices(DeviceType deviceType, int startingZone, int endingZone)
        {
            if (DeviceNotOnBus != null)
            {
                for (int zoneNum = startingZone; zoneNum <= endingZone; zoneNum++)
                {
                    // A new args object for each zone, carrying only the device type and zone; its
                    // other fields keep their defaults.
                    ObmenexEventArgs e = new ObmenexEventArgs();

                    e.deviceType = deviceType;
                    e.zone = zoneNum;

                    DeviceNotOnBus(this, e);
                }
            }
        }

        /// <summary>
        /// Neither resets anything nor invokes the callback, so a caller waiting on the callback
        /// never gets an answer; the overload without a callback throws instead.
        /// </summary>
        public void ResetDevice(DeviceType deviceType, int zone, DeviceResetCallback callback)
        {
        }

        /// <summary>
        /// Nothing is held open, so Close only raises the events: BusClosing first, then BusClosed,
        /// sharing one args object marked Unconnected. It can be called any number of times and
        /// raises both events each time.
        /// </summary>
        public void Close()
        {
            ObmenexEventArgs e = new ObmenexEventArgs();
            e.busInterfaceType = InterfaceType.Unconnected;

            if (BusClosing != null)
            {
                BusClosing(this, e);
            }

            if (BusClosed != null)
            {
                BusClosed(this, e);
            }
        }

        /// <summary>
        /// Always false, so callers can detect the placeholder without triggering the exceptions
        /// below.
        /// </summary>
        public bool IsOpen()
        {
            return false;
        }

        /// <summary>
        /// Nothing is ever queued, so both counters are fixed at zero.
        /// </summary>
        public int TotalPendingRequests
        {
            get { return 0; }
        }

        public int TypicalRequestTimeInMilliseconds
        {
            get { return 0; }
        }

        #endregion

        #region IObmenexData Members

        /// <summary>
        /// Like every data request below, this throws at once and never calls its response
        /// callback.
        /// </summary>
        public void GetDeviceClasses(DeviceType deviceType, int zone, DeviceClassesResponse deviceClassesResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetClassInstances(DeviceType deviceType, int zone, int classId, ClassInstanceResponse classInstanceResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetClassMembers(DeviceType deviceType, int zone, int classId, ClassMembersResponse classMembersResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetClassNameId(DeviceType deviceType, int zone, int classId, ClassNameResponse classNameResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetAllAttributes(DeviceType deviceType, int zone, int classId, int instance, int member, GetAllAttributesResponse getAllAttributesResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetValue(DeviceType deviceType, int zone, int classId, int instance, int member, GetSetValueResponse getValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void SetValue(DeviceType deviceType, int zone, int classId, int instance, int member, DataRepresentation dataType, Int64 value, GetSetValueResponse setValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void SetValue(DeviceType deviceType, int zone, int classId, int instance, int member, DataRepresentation dataType, Single value, GetSetValueResponse setValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void SetValue(DeviceType deviceType, int zone, int classId, int instance, int member, DataRepresentation dataType, String value, GetSetValueResponse setValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void SetValue(DeviceType deviceType, int zone, int classId, int instance, int member, DataRepresentation dataType, Cmi value, GetSetValueResponse setValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void SetValue(DeviceType deviceType, int zone, int classId, int instance, int member, DataRepresentation dataType, List<Int32> value, GetSetValueResponse setValueResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetUiPageInfo(DeviceType deviceType, int zone, int interfaceSet, UiPageInfoResponse uiPageInfoResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetUiMenuInfo(DeviceType deviceType, int zone, int interfaceSet, int pageId, UiMenuInfoResponse uiMenuInfoResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void GetMenuElements(DeviceType deviceType, int zone, int interfaceSet, int menuId, int menuInstance, MenuElementsResponse menuElementsResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        /// <summary>
        /// Returns false instead of throwing, so a caller that checks support first can skip
        /// GetConsumerData without an exception.
        /// </summary>
        public bool GetConsumerDataSupported(DeviceType deviceType, int zone)
        {
            return false;
        }

        public void GetConsumerData(DeviceType deviceType, int zone, int functionBlock, int startingInstance, ConsumerDataResponse consumerDataResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        /// <summary>
        /// Behaves like GetConsumerDataSupported, here as the check before
        /// GetMultipleMembersAttributes.
        /// </summary>
        public bool GetMultipleSupported(DeviceType deviceType, int zone)
        {
            return false;
        }

        public void GetMultipleMembersAttributes(DeviceType deviceType, int zone, List<Cmi> members, List<AttributeId> attributes, GetMultipleAttributesResponse getMultipleAttributesResponseCallback)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        /// <summary>
        /// Unlike the overload that takes a callback, this form throws.
        /// </summary>
        public void ResetDevice(DeviceType deviceType, int zone)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        public void ChangeZone(DeviceType deviceType, int currentZoneNumber, int newZoneNumber)
        {
            throw new ApplicationException("Attempting to access IObmenexLink that is unconnected");
        }

        #endregion
    }
}
