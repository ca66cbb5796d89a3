/*
 * Turns the callback-based IObmenexData into blocking calls. Each query hands the wrapped
 * connection a callback that stores the answer and status, then blocks in Wait until that callback
 * runs or the wait times out. Events, DiscoverDevices, Close, IsOpen and ChangeZone are forwarded
 * without waiting. Every waiting call either returns the answer or throws an ApplicationException.
 * Each Wait keeps its answer in its own locals and wait handle, so calls share no state here.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// IObmenexSyncData over the IObmenexData it is given: the events, DiscoverDevices, Close and
    /// IsOpen pass through, and each query waits for its callback and returns the answer.
    /// </summary>
    public class ObmenexSynchronous : IObmenexSyncData
    {
        /// <summary>
        /// Longer than a link takes to report a request timed out.
        /// </summary>
        private const Int32 cWAIT_FOR_ANSWER_MS = 5000;

        /// <summary>
        /// Every call and event subscription goes to this connection, and nothing is cached in this
        /// class.
        /// </summary>
        private readonly IObmenexData connection;

        public ObmenexSynchronous(IObmenexData connection)
        {
            this.connection = connection;
        }

        #region Public attributes

        /// <summary>
        /// Handlers are attached straight to the wrapped connection's event. They run on whatever
        /// thread that connection raises them on, and removing one here removes it there.
        /// </summary>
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
            // The callback's device type and zone are ignored, and only the class ids and the
            // status reach Wait.
            return Wait<List<Int32>>(answer => connection.GetDeviceClasses(deviceType, zone, (t, z, classIds, status) => answer(classIds, status)));
        }

        public List<Int32> GetClassInstances(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            return Wait<List<Int32>>(answer => connection.GetClassInstances(deviceType, zone, classId, (t, z, c, instances, status) => answer(instances, status)));
        }

        public List<Int32> GetClassMembers(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            return Wait<List<Int32>>(answer => connection.GetClassMembers(deviceType, zone, classId, (t, z, c, members, status) => answer(members, status)));
        }

        public Int32 GetClassNameId(DeviceType deviceType, Int32 zone, Int32 classId)
        {
            return Wait<Int32>(answer => connection.GetClassNameId(deviceType, zone, classId, (t, z, c, nameId, status) => answer(nameId, status)));
        }

        public ObmenexAttributes GetAllAttributes(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member)
        {
            return Wait<ObmenexAttributes>(answer => connection.GetAllAttributes(deviceType, zone, classId, instance, member, (t, z, attributes, status) => answer(attributes, status)));
        }

        public ObmenexAttributes GetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member)
        {
            // The answer is the attributes record the connection passes back, not a bare value.
            return Wait<ObmenexAttributes>(answer => connection.GetValue(deviceType, zone, classId, instance, member, (t, z, value, status) => answer(value, status)));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Int64 value)
        {
            // The attributes passed back are discarded, but the call still blocks and throws
            // unless the status is Success.
            Wait<ObmenexAttributes>(answer => connection.SetValue(deviceType, zone, classId, instance, member, dataType, value, (t, z, v, status) => answer(v, status)));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Single value)
        {
            Wait<ObmenexAttributes>(answer => connection.SetValue(deviceType, zone, classId, instance, member, dataType, value, (t, z, v, status) => answer(v, status)));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, string value)
        {
            Wait<ObmenexAttributes>(answer => connection.SetValue(deviceType, zone, classId, instance, member, dataType, value, (t, z, v, status) => answer(v, status)));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, Cmi value)
        {
            Wait<ObmenexAttributes>(answer => connection.SetValue(deviceType, zone, classId, instance, member, dataType, value, (t, z, v, status) => answer(v, status)));
        }

        public void SetValue(DeviceType deviceType, Int32 zone, Int32 classId, Int32 instance, Int32 member, DataRepresentation dataType, List<Int32> value)
        {
            Wait<ObmenexAttributes>(answer => connection.SetValue(deviceType, zone, classId, instance, member, dataType, value, (t, z, v, status) => answer(v, status)));
        }

        public void ResetDevice(DeviceType deviceType, Int32 zone)
        {
            // A reset carries no data, so true fills the answer slot and only the status decides
            // the outcome.
            Wait<bool>(answer => connection.ResetDevice(deviceType, zone, (t, z, status) => answer(true, status)));
        }

        public void ChangeZone(DeviceType deviceType, Int32 currentZoneNumber, Int32 newZoneNumber)
        {
            // No callback is passed, so this returns as soon as the wrapped connection does, and
            // no status is checked.
            connection.ChangeZone(deviceType, currentZoneNumber, newZoneNumber);
        }

        #endregion Device object model

        /// <summary>
        /// Asks through the wrapped connection and waits for its callback. What the connection
        /// throws comes through; a timeout, or no callback within cWAIT_FOR_ANSWER_MS, throws an
        /// ApplicationException.
        /// </summary>
        private T Wait<T>(Action<Action<T, CallbackStatusInfo>> ask)
        {
            // Stays default when the callback never runs, though that case throws before reaching
            // the return.
            T result = default(T);
            CallbackStatusInfo resultStatus = null;
            // Starts unsignalled. If the connection calls back before ask returns, the event is
            // already set and WaitOne returns at once.
            ManualResetEvent answered = new ManualResetEvent(false);

            ask((answer, status) =>
            {
                result = answer;
                resultStatus = status;
                answered.Set();
            });

            // The || short-circuits, so resultStatus, still null after a timeout, is read only
            // once the callback has run. For example, an answer arriving after 6000 ms throws at
            // 5000 ms, and the late callback then fills locals no one reads. Any status other than
            // Success also throws, including a link's reply timeout.
            if (!answered.WaitOne(cWAIT_FOR_ANSWER_MS) || resultStatus.Status != CallbackStatus.Success)
                throw new ApplicationException("The device did not answer");

            return result;
        }
    }
}
