using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// A link that carries frames over a byte stream, shared by Enet (TCP) and Usb (virtual COM
    /// port), which differ only in how the stream is opened and how locations are found. Each frame
    /// on the stream is the bus address (destination going out, source coming back), the ADU length
    /// as two bytes big-endian, then the ADU. One request is in flight per bus address; a reply from
    /// that address answers it, and one that does not come within cREPLY_TIMEOUT_MS comes back as a
    /// ReplyTimeout carrying a copy of the request. A request expecting no reply is written and
    /// forgotten. Replies and timeouts are handed up on one background thread, in order.
    /// </summary>
    public abstract class StreamLink : IObmenexLink
    {
        #region Constants

        private const int cREPLY_TIMEOUT_MS = 1000;

        /// <summary>
        /// How often the delivery thread looks for requests past their timeout.
        /// </summary>
        private const int cTIMEOUT_POLL_MS = 20;

        #endregion

        #region Private variables

        private readonly InterfaceType busInterfaceType;
        private readonly string busLocation;
        private readonly object sync = new object();
        private readonly List<SendPacketInfo> requestQueue = new List<SendPacketInfo>();
        private readonly Dictionary<Int32, SendPacketInfo> inFlight = new Dictionary<Int32, SendPacketInfo>();
        private readonly BlockingCollection<ReceivePacketInfo> responseQueue = new BlockingCollection<ReceivePacketInfo>();
        private ReceivedPacket responseHandlerMethod;
        private Stream stream;
        private IDisposable streamOwner;
        private Thread readThread;
        private bool portOpen = false;
        private volatile bool closed = false;
        private TimeSpan typicalRequestTime = TimeSpan.Zero;

        #endregion Private variables

        #region Constructor

        protected StreamLink(InterfaceType busInterfaceType, string busLocation)
        {
            this.busInterfaceType = busInterfaceType;
            this.busLocation = busLocation;
        }

        /// <summary>
        /// Called by the subclass once its stream is open; owner is closed with the link.
        /// </summary>
        protected void Start(Stream stream, IDisposable owner)
        {
            this.stream = stream;
            streamOwner = owner;
            portOpen = true;

            readThread = new Thread(new ThreadStart(ReadThread));
            readThread.Name = busInterfaceType + " read thread";
            readThread.IsBackground = true;
            readThread.Start();

            Thread deliveryThread = new Thread(new ThreadStart(DeliveryThread));
            deliveryThread.Name = busInterfaceType + " delivery thread";
            deliveryThread.IsBackground = true;
            deliveryThread.Start();
        }

        #endregion Constructor

        #region Obmenex Properties

        public bool IsOpen
        {
            get { return portOpen; }
        }

        public InterfaceType BusInterfaceType
        {
            get { return busInterfaceType; }
        }

        public string BusLocation
        {
            get { return busLocation; }
        }

        public Int32 QueueSize
        {
            get { lock (sync) return requestQueue.Count; }
        }

        /// <summary>
        /// Running average of the time from sending a request to its reply.
        /// </summary>
        public TimeSpan TypicalTimePerQueueItem
        {
            get { return typicalRequestTime; }
        }

        #endregion Obmenex Properties

        public void RegisterReceivedPacketMethod(ReceivedPacket receivedPacketMethod)
        {
            responseHandlerMethod = receivedPacketMethod;
        }

        public void RegisterDeviceChangedMethod(DeviceChanged deviceChangedMethod)
        {
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Queues a frame, and drops it when the link is not open. Broadcasts go to address 0xFF.
        /// </summary>
        public void SendPacket(DeviceType deviceType, Int32 zone, ObmenexLinkFrameType frameType, byte[] packet, uint transactionId)
        {
            if (!portOpen) return;

            SendPacketInfo sendPacketInfo = new SendPacketInfo();
            sendPacketInfo.targetAddress = (frameType == ObmenexLinkFrameType.Broadcast) ? (byte)0xFF : Convert.ToByte(BusAddress.GetAddress(deviceType, zone));
            sendPacketInfo.expectingReply = (frameType == ObmenexLinkFrameType.RequestExpectingReply || frameType == ObmenexLinkFrameType.PingingDevice);
            sendPacketInfo.packet = packet;
            sendPacketInfo.packetId = transactionId;

            lock (sync)
            {
                requestQueue.Add(sendPacketInfo);
                SendWaitingPackets();
            }
        }

        /// <summary>
        /// Removes every queued request for a bus address and reports each as a ReplyTimeout with
        /// an empty packet. A request already in flight is not touched.
        /// </summary>
        public void Flush(Int32 destination)
        {
            lock (sync)
            {
                foreach (SendPacketInfo sendPacketInfo in requestQueue.FindAll(p => p.targetAddress == destination))
                {
                    requestQueue.Remove(sendPacketInfo);
                    Deliver(sendPacketInfo.targetAddress, ObmenexLinkFrameType.ReplyTimeout, new byte[0], sendPacketInfo.packetId);
                }
            }
        }

        /// <summary>
        /// Drops what is queued or in flight, unreported, and closes the stream. A stream whose
        /// reads time out is closed after its read thread has ended, so that no read of this link
        /// reaches a port opened again under the same handle. A second call returns at once.
        /// </summary>
        public void Close(bool flush)
        {
            lock (sync)
            {
                if (closed) return;

                closed = true;
                portOpen = false;
                requestQueue.Clear();
                inFlight.Clear();
                responseQueue.CompleteAdding();
            }

            if (readThread != null && stream.ReadTimeout != Timeout.Infinite) readThread.Join();
            if (streamOwner != null) streamOwner.Dispose();
        }

        #region Private methods

        /// <summary>
        /// Writes, in queue order, each request whose address has nothing in flight. Called with
        /// sync held.
        /// </summary>
        private void SendWaitingPackets()
        {
            foreach (SendPacketInfo sendPacketInfo in requestQueue.ToArray())
            {
                if (inFlight.ContainsKey(sendPacketInfo.targetAddress)) continue;

                requestQueue.Remove(sendPacketInfo);

                if (sendPacketInfo.expectingReply)
                {
                    sendPacketInfo.sentTime = DateTime.Now;
                    inFlight[sendPacketInfo.targetAddress] = sendPacketInfo;
                }

                byte[] frame = new byte[sendPacketInfo.packet.Length + 3];
                frame[0] = sendPacketInfo.targetAddress;
                frame[1] = (byte)(sendPacketInfo.packet.Length >> 8);
                frame[2] = (byte)sendPacketInfo.packet.Length;
                Array.Copy(sendPacketInfo.packet, 0, frame, 3, sendPacketInfo.packet.Length);

                try
                {
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                }
                catch (Exception e)
                {
                    // The request stays in flight and times out; nothing more goes out.
                    System.Diagnostics.Debug.WriteLine(e.Message);
                    portOpen = false;
                }
            }
        }

        /// <summary>
        /// Reads frames until the stream ends, or a read times out on a closed link. A reply
        /// answers the request in flight for its source address and is dropped when there is
        /// none; other frames are dropped.
        /// </summary>
        private void ReadThread()
        {
            try
            {
                while (true)
                {
                    byte[] header = ReadExactly(3);
                    byte sourceAddress = header[0];
                    byte[] adu = ReadExactly((header[1] << 8) | header[2]);

                    // Frame type 2 is a reply.
                    if (adu.Length < 2 || adu[0] != 2) continue;

                    lock (sync)
                    {
                        SendPacketInfo sent;
                        if (!inFlight.TryGetValue(sourceAddress, out sent)) continue;

                        inFlight.Remove(sourceAddress);

                        // Weighted 10 to 1 toward the old value, as Serial does.
                        typicalRequestTime = new TimeSpan((DateTime.Now.Subtract(sent.sentTime).Ticks + typicalRequestTime.Ticks * 10) / 11);

                        SendWaitingPackets();
                        Deliver(sourceAddress, ObmenexLinkFrameType.Reply, adu, sent.packetId);
                    }
                }
            }
            catch (Exception e)
            {
                // The stream ended or was closed.
                System.Diagnostics.Debug.WriteLine(e.Message);
                portOpen = false;
            }
        }

        private byte[] ReadExactly(Int32 count)
        {
            byte[] buffer = new byte[count];

            for (Int32 read = 0; read < count; )
            {
                Int32 n;

                try
                {
                    n = stream.Read(buffer, read, count - read);
                }
                catch (TimeoutException) when (!closed)
                {
                    continue;
                }

                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }

            return buffer;
        }

        /// <summary>
        /// Called with sync held, so replies and timeouts are queued in the order they happened.
        /// </summary>
        private void Deliver(byte address, ObmenexLinkFrameType frameType, byte[] packet, uint packetId)
        {
            ReceivePacketInfo receivePacketInfo = new ReceivePacketInfo();
            receivePacketInfo.sourceAddress = address;
            receivePacketInfo.frameType = frameType;
            receivePacketInfo.packet = packet;
            receivePacketInfo.packetId = packetId;

            if (!responseQueue.IsAddingCompleted) responseQueue.Add(receivePacketInfo);
        }

        /// <summary>
        /// Hands replies up to the registered handler and turns requests past their timeout into
        /// ReplyTimeouts, until the link is closed.
        /// </summary>
        private void DeliveryThread()
        {
            while (!responseQueue.IsCompleted)
            {
                ReceivePacketInfo receivePacketInfo;

                if (responseQueue.TryTake(out receivePacketInfo, cTIMEOUT_POLL_MS) && responseHandlerMethod != null)
                {
                    responseHandlerMethod(BusAddress.GetDeviceType(receivePacketInfo.sourceAddress),
                                          BusAddress.GetZone(receivePacketInfo.sourceAddress),
                                          receivePacketInfo.frameType,
                                          receivePacketInfo.packet.Length,
                                          receivePacketInfo.packet,
                                          receivePacketInfo.packetId);
                }

                lock (sync)
                {
                    DateTime expiry = DateTime.Now.AddMilliseconds(-cREPLY_TIMEOUT_MS);

                    foreach (SendPacketInfo sent in new List<SendPacketInfo>(inFlight.Values))
                    {
                        if (sent.sentTime > expiry) continue;

                        inFlight.Remove(sent.targetAddress);
                        Deliver(sent.targetAddress, ObmenexLinkFrameType.ReplyTimeout, (byte[])sent.packet.Clone(), sent.packetId);
                    }

                    if (portOpen) SendWaitingPackets();
                }
            }
        }

        #endregion Private methods

        private class SendPacketInfo
        {
            internal byte targetAddress;
            internal bool expectingReply;
            internal byte[] packet;
            internal uint packetId;
            internal DateTime sentTime;
        }

        private class ReceivePacketInfo
        {
            internal byte sourceAddress;
            internal ObmenexLinkFrameType frameType;
            internal byte[] packet;
            internal uint packetId;
        }
    }
}
