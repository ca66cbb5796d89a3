/*
 * Transport contract beneath the obmenex interface. The upper layer registers a ReceivedPacket
 * handler and passes frames to SendPacket with a transaction id; replies and timeouts come back
 * through that handler carrying the same id. Serial implements it over a COM port.
 */
using System;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    #region Delegates

    /// <summary>
    /// Delegate used to pass a packet received on the link up to the
    /// obmenex interface.
    /// </summary>
    public delegate void ReceivedPacket(DeviceType deviceType, 
                                        Int32 sourceZone, 
                                        ObmenexLinkFrameType frameType,
                                        Int32 packetLength,
                                        Byte[] packet,
                                        uint transactionId);
    #endregion Delegateds

    public interface IObmenexLink
    {
        /// <summary>
        /// Check to see if the link is open.
        /// </summary>
        bool IsOpen { get; }

        void RegisterReceivedPacketMethod(ReceivedPacket receivedPacketMethod);

        #region Obmenex function calls - The methods used by the down layers

        void RegisterDeviceChangedMethod(DeviceChanged deviceChangedMethod);

        void Reset();

        /// <summary>
        /// In Serial, every queued frame for this destination is reported as a ReplyTimeout instead
        /// of being sent.
        /// </summary>
        void Flush(Int32 destination);

        void Close(bool flush);

        void SendPacket(DeviceType deviceType, Int32 zone, ObmenexLinkFrameType frameType, Byte[] packet, uint transactionId);

        #endregion Obmenex function calls

        #region Obmenex Properties

        InterfaceType BusInterfaceType { get; }

        string BusLocation { get; }

        /// <summary>
        /// In Serial, this counts frames still waiting to be sent, not the one in flight.
        /// </summary>
        Int32 QueueSize { get ; }

        TimeSpan TypicalTimePerQueueItem { get; }

        #endregion Obmenex Properties
    }
}
