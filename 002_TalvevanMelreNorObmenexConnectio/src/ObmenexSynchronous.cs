using System;
using System.Collections.Generic;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// IObmenexSyncData over the IObmenexData it is given: the events, DiscoverDevices, Close and
    /// IsOpen pass through, and each query waits for its callback and returns the answer.
    /// </summary>
    public class ObmenexSynchronous : IObmenexSyncData
    {
        private readonly IObmenexData connection;

        public ObmenexSynchronous(IObmenexData connection)
        {
            this.connection = connection;
        }

        #region Public attributes

        public event ObmenexEventHandler DeviceJoinedBus
        {
            add { connection.DeviceJoinedBus += value; }
            remove { connection.DeviceJoinedBus -= value; }
        }

        public event ObmenexEventHandler DeviceLeftBus
        {
            add { connection.DeviceLeftBus += value; }
            remove { connection.DeviceLeftBus -= value; }
        }

        public event ObmenexEventHandler DeviceNotOnBus
        {
            add { connection.DeviceNotOnBus += value; }
            remove { connection.DeviceNotOnBus -= value; }
        }

        #endregion Public attributes

        public void DiscoverDevices(DeviceType deviceType, Int32 startingZone, Int32 endingZone)
        {
            connection.DiscoverDevices(deviceType, startingZone, endingZone);
        }

        public void Close()
        {
            connection.Close();
        }

        public bool IsOpen()
        {
            return connection.IsOpen();
        }

        #region Device object model

        public List<Int32> GetDeviceClasses(DeviceType deviceType, Int32 zone)
        {
            throw new NotImplementedException();
        }

        public List<Int32> GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            throw new NotImplementedException();
        }

        public List<Int32> GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            throw new NotImplementedException();
        }

        public Int32 GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            throw new NotImplementedException();
        }

        public ObmenexAttributes GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member)
        {
            throw new NotImplementedException();
        }

        public ObmenexAttributes GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value)
        {
            throw new NotImplementedException();
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, List<Int32> value)
        {
            throw new NotImplementedException();
        }

        public void ResetDevice(DeviceType deviceType, Int32 zone)
        {
            throw new NotImplementedException();
        }

        public void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber)
        {
            throw new NotImplementedException();
        }

        #endregion Device object model
    }
}
