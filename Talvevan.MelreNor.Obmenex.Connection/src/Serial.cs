/*
 * Carries obmenex frames over a COM port through the native SerialLink library, or
 * SerialLink64.dll in a 64-bit process. SendPacket copies each frame to unmanaged memory and
 * queues it. The library calls TokenObtained when it may transmit; that sends one frame and keeps
 * it in PacketLastSent until UpCall matches a reply by source address or reports it as a
 * ReplyTimeout. UpCall only queues what arrives, and a background thread hands it to the
 * registered ReceivedPacket handler, so handlers never run on the library's callback thread. A
 * static thread rescans openable ports every ten seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    public class Serial : IObmenexLink
    {
        #region Constructor / Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ComPort">The port to open</param>
        public Serial(string ComPort)
        {
            // The argument must be a bare number such as "3"; Int32.Parse throws FormatException
            // on "COM3". The number reaches ObmenexLink_Init cast to Byte.
            myPortNumber = Int32.Parse(ComPort);

            lastRequestTime         = DateTime.Now;
            // Starts at zero, so TypicalTimePerQueueItem reads zero until the first measuring
            // window closes in TokenObtained.
            typicalRequestTime      = TimeSpan.FromMilliseconds(0);
            packetCounter           = 0;

            // Both delegates are kept in fields so they stay reachable as long as this object. The
            // native library holds only function pointers to them, and a collected delegate would
            // leave it calling into freed code.
            tokenObtainedDel        = new TokenObtainedDel(TokenObtained);
            upCallDel               = new UpCallDel(UpCall);

            // The request queue holds SendPacketInfo waiting for a token; the response queue holds
            // ReceivePacketInfo waiting for the handler thread.
            obmenexRequestQueue      = new Queue();
            obmenexResponseQueue     = new Queue();

            // Started before ObmenexLink_Init so it is already draining when the library's first
            // UpCall arrives.
            processResponseThread   = new Thread(new ThreadStart(ProcessResponseThread));
            processResponseThread.Name = "processResponseThread";
            processResponseThread.IsBackground = true;
            processResponseThreadRunning = true;
            processResponseThread.Start();

            Int32 intRetCode;

            // IntPtr.Size is 8 only in a 64-bit process, which must load SerialLink64.dll. Any
            // exception from the call, such as the DLL not being found, comes out wrapped in
            // ApplicationException.
            if (IntPtr.Size == 8)
            {
                try { intRetCode = ObmenexLink64.ObmenexLink_Init((byte)myPortNumber, 3, tokenObtainedDel, upCallDel); }
                catch (Exception e) { intRetCode = -1; throw new ApplicationException("Error trying to call ObmenexLink_Init", e); }
            }
            else
            {
                try { intRetCode = ObmenexLink32.ObmenexLink_Init((byte)myPortNumber, 3, tokenObtainedDel, upCallDel); }
                catch (Exception e) { intRetCode = -1; throw new ApplicationException("Error trying to call ObmenexLink_Init", e); }
            }

            // A non-zero return means the port did not open. The object stays usable, but IsOpen
            // is false and SendPacket drops every frame.
            if (intRetCode != 0)        // Failure
            {
                portOpen = false;
                // Close returns at once on a closed port, so the response thread is stopped here.
                processResponseThreadRunning = false;
            }
            else                        // Success
            {
                portOpen = true;
                // Rescans the shared port list so the openable state of this port is checked
                // again.
                updatePortsStatus();
            }

        }

        /// <summary>
        /// Does nothing if Close or a failed Init already cleared portOpen. Otherwise it stops the
        /// response thread loop and releases the native link.
        /// </summary>
        ~Serial()
        {
            if (!portOpen) return;

            portOpen = false;

            processResponseThreadRunning = false;

            if (IntPtr.Size == 8)
            {
                try { ObmenexLink64.ObmenexLink_UnInit(); }
                catch (Exception e) { throw new ApplicationException("Error trying to call ObmenexLink_UnInit", e); }
            }
            else
            {
                try { ObmenexLink32.ObmenexLink_UnInit(); }
                catch (Exception e) { throw new ApplicationException("Error trying to call ObmenexLink_UnInit", e); }
            }
        }

        #endregion Constructor / Destructor

        /// <summary>
        /// Has no body. Calling it still runs the static constructor first if it has not run yet,
        /// which builds the port list and starts the port finder thread.
        /// </summary>
        public static void Init()
        {

        }

        #region Obmenex Properties

        public InterfaceType BusInterfaceType
        {
            get { return InterfaceType.Serial; }
        }

        public string BusLocation
        {
            // Port 3 gives "COM3".
            get { return "COM" + myPortNumber.ToString(); }
        }

        #endregion Obmenex Properties

        public void Reset()
        {

        }

        public void RegisterDeviceChangedMethod(DeviceChanged deviceChangedMethod)
        {
        }

        public void RegisterReceivedPacketMethod(ReceivedPacket receivedPacketMethod)
        {
            // Only one handler is held, and a later call replaces it. While none is registered,
            // ProcessResponseThread dequeues and discards every packet.
            responseHandlerMethod = receivedPacketMethod;
        }

        internal ReceivedPacket responseHandlerMethod;

        #region Private variables

        /// <summary>
        /// Read at the top of each pass of ProcessResponseThread. Close, the finalizer and a failed
        /// Init clear it.
        /// </summary>
        private bool        processResponseThreadRunning = false;
        private Queue       obmenexRequestQueue;
        private Queue       obmenexResponseQueue;
        /// <summary>
        /// UpCall sets it after queuing a packet. The response thread waits on it for at most 50
        /// ms, so frames queued without a signal, as Flush does, are still picked up within that
        /// time.
        /// </summary>
        private AutoResetEvent waitForResponse = new AutoResetEvent(false);

        // Delegates used by the SerialLink.dll calls
        private Serial.TokenObtainedDel tokenObtainedDel;
        private Serial.UpCallDel        upCallDel;

        Thread processResponseThread;

        private int myPortNumber = 0;
        /// <summary>
        /// SendPacket and Close test this first; it is set only when ObmenexLink_Init returned 0.
        /// </summary>
        private bool portOpen = false;

        /// <summary>
        /// lastRequestTime starts the current measuring window, packetCounter counts frames
        /// dequeued in that window, and typicalRequestTime is the moving average per frame.
        /// </summary>
        private DateTime    lastRequestTime;
        private TimeSpan    typicalRequestTime;
        private int packetCounter;

        #endregion Private variables
        
        private void ProcessResponseThread()
        {
            #region Private Variables

            bool        Processed;
            bool        locked;
            ReceivePacketInfo receivePacketInfo = null;

            #endregion Private Variables

            while (processResponseThreadRunning)
            {
                waitForResponse.WaitOne(50);

                // Keeps dequeuing until the queue is empty, so one wake-up drains every packet
                // waiting.
                do
                {
                    locked = false;

                    try
                    {
                        // The lock is held only for the dequeue. The handler is called after
                        // release, so UpCall and Flush can keep queuing while a slow handler runs.
                        Monitor.Enter(obmenexResponseQueue.SyncRoot, ref locked);

                        if (obmenexResponseQueue.Count > 0)
                        {
                            receivePacketInfo = (ReceivePacketInfo)obmenexResponseQueue.Dequeue();
                            Processed = true;
                        }
                        else
                            Processed = false;
                    }
                    finally
                    {
                        if (locked) Monitor.Exit(obmenexResponseQueue.SyncRoot);
                    }

                    if (Processed)
                    {
                        // BusAddress turns the source byte back into device type and zone.
                        // packetId is the SendPacket transactionId for replies and timeouts, and 0
                        // for frames the device sent on its own.
                        if (responseHandlerMethod != null) responseHandlerMethod(BusAddress.GetDeviceType(receivePacketInfo.sourceAddress),
                                                                                 BusAddress.GetZone(receivePacketInfo.sourceAddress),
                                                                                 receivePacketInfo.frameType,
                                                                                 receivePacketInfo.packetLength,
                                                                                 receivePacketInfo.packet,
                                                                                 receivePacketInfo.packetId);
                    }
                }
                while (Processed);
            }

            // The event is closed once the loop ends.
            waitForResponse.Close();
        }

        private void DisplayErrorMessage(string ErrorMessage)
        {
            System.Diagnostics.Debug.WriteLine(ErrorMessage);
        }

        public void SendPacket(DeviceType deviceType, int zone, ObmenexLinkFrameType frameType, byte[] packet, uint transactionId)
        {
            // A frame sent while the port is closed is dropped with no ReplyTimeout, so nothing
            // from this layer answers a caller waiting on it.
            if (!portOpen) return;

            SendPacketInfo sendPacketInfo = new SendPacketInfo();

            if (frameType == ObmenexLinkFrameType.Broadcast)
            {
                // 0xFF is used for a broadcast; deviceType and zone are ignored.
                sendPacketInfo.targetAddress = 0xFF;
            }
            else
            {
                // Convert.ToByte throws OverflowException for addresses outside 0..255. MelreNor
                // zone 0, for example, maps to -1.
                sendPacketInfo.targetAddress = Convert.ToByte(BusAddress.GetAddress(deviceType, zone));
            }

            sendPacketInfo.aduFrameSize = (UInt16)packet.Length;

            sendPacketInfo.packetId = transactionId;

            // maxTries is read only by UpCall: error statuses for the in-flight frame are ignored
            // until it has been sent this many times.
            if (frameType == ObmenexLinkFrameType.RequestExpectingReply) sendPacketInfo.maxTries = 3;
            else sendPacketInfo.maxTries = 1;

            // PingingDevice waits for a reply but has maxTries 1, so its first error status is
            // reported.
            if (frameType == ObmenexLinkFrameType.RequestExpectingReply || frameType == ObmenexLinkFrameType.PingingDevice)
                sendPacketInfo.expectingReply = 0x01;
            else
                sendPacketInfo.expectingReply = 0x00;

            sendPacketInfo.timesSent = 0;

            // Byte 1 is the function code, which Close uses to keep 0x04 frames. A frame shorter
            // than two bytes throws IndexOutOfRangeException here.
            sendPacketInfo.functionCode = packet[1];

            // Copied only after the address and function code are read, so a packet that makes
            // either throw leaves no unmanaged buffer behind.
            Int32 intMarshalStructSize;
            // Marshal.SizeOf of a byte is 1, so the size equals packet.Length. The buffer belongs
            // to this SendPacketInfo until TokenObtained, UpCall, Flush or Close frees it.
            intMarshalStructSize = Marshal.SizeOf(packet[0]) * packet.Length;
            sendPacketInfo.aduFrame = Marshal.AllocHGlobal(intMarshalStructSize);
            Marshal.Copy(packet, 0, sendPacketInfo.aduFrame, intMarshalStructSize);

            bool locked = false;

            try
            {
                Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);

                // update timing
                if (obmenexRequestQueue.Count == 0 && packetCounter == 0)
                {
                    lastRequestTime = DateTime.Now;
                }

                // Add it to the queue
                obmenexRequestQueue.Enqueue(sendPacketInfo);
            }
            finally
            {
                if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
            }
        }

        /// <summary>
        /// Set by UpCall when a settled frame needed more than one send. The next token that finds
        /// nothing in flight is declined once before the queue is read again.
        /// </summary>
        private bool        delaySendingNextPacket = false;

        /// <summary>
        /// The one frame in flight. While it is set, no other queued frame is sent.
        /// </summary>
        private SendPacketInfo PacketLastSent = null;

        /// <summary>
        /// Called by the library when the link may transmit. It returns 1 when it sent a frame and
        /// 0 when it declined. If a frame is still in flight, that same frame is sent again, and
        /// each send raises timesSent.
        /// </summary>
        private byte TokenObtained()
        {
            if (PacketLastSent == null)
            {
                if(delaySendingNextPacket)
                {
                    delaySendingNextPacket = false;
                    return 0;
                }

                bool locked = false;

                try
                {
                    Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);

                    // Get next packet from queue
                    if (obmenexRequestQueue.Count > 0)
                    {
                        PacketLastSent = (SendPacketInfo)obmenexRequestQueue.Dequeue();

                        // Every eleventh frame dequeued closes a window, and its time per frame is
                        // blended with the old average at 1:10. Example: old average 20 ms and 11
                        // frames over 440 ms gives 40 ms per frame, and (40 + 10 × 20) / 11 ≈ 21.8
                        // ms.
                        packetCounter++;
                        if (packetCounter > 10)
                        {
                            TimeSpan elapsedTime = new TimeSpan(DateTime.Now.Subtract(lastRequestTime).Ticks);
                            typicalRequestTime = new TimeSpan((elapsedTime.Ticks / packetCounter + (typicalRequestTime.Ticks) * 10) / 11);

                            lastRequestTime = DateTime.Now;
                            packetCounter = 0;
                        }
                    }
                    else
                    {
                        // When the queue runs dry with a partly filled window, that window is
                        // folded in at 1:20. Example: 3 frames over 300 ms against an old 20 ms
                        // gives (100 + 20 × 20) / 21 ≈ 23.8 ms.
                        if (packetCounter > 0)
                        {
                            TimeSpan elapsedTime = new TimeSpan(DateTime.Now.Subtract(lastRequestTime).Ticks);

                            typicalRequestTime = new TimeSpan((elapsedTime.Ticks / packetCounter + (typicalRequestTime.Ticks) * 20) / 21);

                            lastRequestTime = DateTime.Now;
                            packetCounter = 0;
                        }
                    }
                }
                finally
                {
                    if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
                }
            }

            if(PacketLastSent != null)
            {
                bool errorOccurred = false;

                try
                {
                    if (IntPtr.Size == 8)
                        ObmenexLink64.ObmenexLink_SendFrame(PacketLastSent.targetAddress, PacketLastSent.aduFrame, PacketLastSent.aduFrameSize, PacketLastSent.expectingReply);
                    else
                        ObmenexLink32.ObmenexLink_SendFrame(PacketLastSent.targetAddress, PacketLastSent.aduFrame, PacketLastSent.aduFrameSize, PacketLastSent.expectingReply);
                }
                catch (Exception e)
                {
                    PacketLastSent.timesSent++;
                    errorOccurred = true;
                    throw new ApplicationException("Error trying to call ObmenexLink_SendFrame", e);
                }

                if (errorOccurred)
                    return 0;

                // A frame that expects no reply is finished once it is handed to the library. Its
                // buffer is freed and the slot is cleared so the next token sends the next queued
                // frame. Any other frame stays for UpCall to settle.
                if (PacketLastSent.expectingReply == 0)
                {
                    Marshal.FreeHGlobal(PacketLastSent.aduFrame);
                    PacketLastSent = null;
                }
                else
                {
                    PacketLastSent.timesSent++;
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// The library delivers a received frame, or a non-zero error status, on its own thread.
        /// This method only sorts the frame and queues it; the handler runs later on the response
        /// thread.
        /// </summary>
        private void UpCall(IntPtr adu, byte source, UInt16 size, Int32 frameStatus)
        {
            if (frameStatus != 0)
            {
                // An exception on line with with packet received from device, this may get called multiple times
                // so only pass it up once.
                if (PacketLastSent != null)
                {
                    // Example: a request expecting a reply is sent once and an error arrives, so
                    // the error is ignored and the next token resends the frame. After the third
                    // send, an error passes through and is reported as a ReplyTimeout.
                    if (PacketLastSent.timesSent < PacketLastSent.maxTries)
                        return;
                }
            }

            ReceivePacketInfo receivePacketInfo = new ReceivePacketInfo();
            byte[] packetByteArray;

            // Only frames of two or more bytes with a good status are copied out of the library's
            // buffer. Byte 0 selects the frame type: 1 request, 2 reply, 3 broadcast, and any
            // other value is treated as a timeout.
            if (size > 1 && frameStatus == 0)
            {
                packetByteArray = new byte[size];
                Marshal.Copy(adu, packetByteArray, 0, size);
                switch (packetByteArray[0])
                {
                    case 1:
                        receivePacketInfo.frameType = ObmenexLinkFrameType.RequestExpectingReply;
                        break;
                    case 2:
                        receivePacketInfo.frameType = ObmenexLinkFrameType.Reply;
                        break;
                    case 3:
                        receivePacketInfo.frameType = ObmenexLinkFrameType.Broadcast;
                        break;
                    default:
                        receivePacketInfo.frameType = ObmenexLinkFrameType.ReplyTimeout;
                        break;
                }
            }
            else
            {
                // This branch handles an error or a frame of one byte or less. The copy of the
                // sent frame is reported as a ReplyTimeout so the upper layer can tell which
                // request failed. With nothing in flight the frame is dropped.
                if (PacketLastSent == null)
                {
                    delaySendingNextPacket = false;
                    return;
                }
                receivePacketInfo.frameType = ObmenexLinkFrameType.ReplyTimeout;
                // The reported length is that of the sent frame, not the size the library passed.
                size = PacketLastSent.aduFrameSize;
                packetByteArray = new byte[size];
                Marshal.Copy(PacketLastSent.aduFrame, packetByteArray, 0, size);
            }
            
            receivePacketInfo.sourceAddress     = source;
            receivePacketInfo.packetLength      = size;
            receivePacketInfo.packet            = packetByteArray;

            // Replies and timeouts are accepted only for the in-flight frame, and only when the
            // source equals its target. Otherwise they are dropped and that frame stays in flight.
            if (receivePacketInfo.frameType == ObmenexLinkFrameType.Reply || receivePacketInfo.frameType == ObmenexLinkFrameType.ReplyTimeout)
            {
                if (PacketLastSent != null)
                {
                    // A reply that needed a resend makes the next free token be declined once.
                    if(PacketLastSent.timesSent > 1)
                    {
                        delaySendingNextPacket = true;
                    }

                    if(PacketLastSent.targetAddress == source)
                    {
                        // Carries the transactionId back so the upper layer can settle the
                        // matching request.
                        receivePacketInfo.packetId      = PacketLastSent.packetId;

                        Marshal.FreeHGlobal(PacketLastSent.aduFrame);
                        PacketLastSent = null;
                    }
                    else return;
                }
                else
                {
                    delaySendingNextPacket = false;
                    return;
                }
            }
            else
            {
                // Frames the device sent unasked get id 0 and leave the in-flight frame untouched.
                receivePacketInfo.packetId = 0;
            }

            bool locked = false;

            try
            {
                // The event is set while the lock is held, so the woken thread finds the packet
                // already queued.
                Monitor.Enter(obmenexResponseQueue.SyncRoot, ref locked);
                obmenexResponseQueue.Enqueue(receivePacketInfo);
                waitForResponse.Set();
            }
            finally
            {
                if (locked) Monitor.Exit(obmenexResponseQueue.SyncRoot);
            }
        }

        /// <summary>
        /// Removes every queued frame addressed to flushAddress and queues in its place a
        /// ReplyTimeout with an empty packet and that frame's packetId, so the upper layer can
        /// settle each request. The frame in flight is not touched, and the event is not set.
        /// </summary>
        public void Flush(int flushAddress)
        {
            SendPacketInfo sendPacketInfo;

            bool locked = false;
            
            try
            {
                Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);

                if (obmenexRequestQueue.Count > 0)
                {
                    Int32 tmpCount = obmenexRequestQueue.Count;

                    // Makes a single pass over the original count and moves kept frames to the
                    // back, so their order is kept. Example: frames for 5, 7 and 5, flushed for 5,
                    // leave just the frame for 7.
                    for (Int32 i = 0; i < tmpCount; i++)
                    {
                        sendPacketInfo = (SendPacketInfo)obmenexRequestQueue.Dequeue();

                        if (sendPacketInfo.targetAddress != flushAddress)
                        {
                            obmenexRequestQueue.Enqueue(sendPacketInfo);
                        }
                        else
                        {
                            // Generate Reply Frame Type Respond .. notify obmenex interface so a response is sent.

                            ReceivePacketInfo receivePacketInfo = new ReceivePacketInfo();

                            receivePacketInfo.sourceAddress = (byte)flushAddress;
                            receivePacketInfo.packetLength = 0;
                            receivePacketInfo.packetId = sendPacketInfo.packetId;

                            receivePacketInfo.packet = new byte[0];
                            receivePacketInfo.frameType = ObmenexLinkFrameType.ReplyTimeout;


                            bool locked2 = false;

                            try
                            {
                                // The request lock is taken before the response lock, as in Close.
                                // No code takes the request lock while holding the response lock.
                                Monitor.Enter(obmenexResponseQueue.SyncRoot, ref locked2);
                                obmenexResponseQueue.Enqueue(receivePacketInfo);
                            }
                            finally
                            {
                                if (locked2) Monitor.Exit(obmenexResponseQueue.SyncRoot);
                            }

                            Marshal.FreeHGlobal(sendPacketInfo.aduFrame);
                        }
                    }
                }
            }
            finally
            {
                if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
            }
        }

        /// <summary>
        /// Marks the port closed first so SendPacket drops new frames. It then discards queued
        /// frames, waits for the queues to drain, releases the native link and stops the response
        /// thread.
        /// </summary>
        public void Close(bool flush)
        {
            bool needToWait = false;

            int count = Int32.MaxValue;
            int count2 = Int32.MaxValue;

            int stopCount = 0;

            if (!portOpen) return;

            portOpen = false;

            bool locked = false;

            try
            {
                Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);

                if (obmenexRequestQueue.Count > 0)
                {
                    Int32 tmpCount = obmenexRequestQueue.Count;

                    for (Int32 i = 0; i < tmpCount; i++)
                    {
                        SendPacketInfo sendPacketInfo = (SendPacketInfo)obmenexRequestQueue.Dequeue();

                        // 3.6.0.4 Don't flush any read requests, those generate timeouts anyway.
                        if (sendPacketInfo.functionCode == 0x04)
                        {
                            obmenexRequestQueue.Enqueue(sendPacketInfo);
                        }
                        else
                        {
                            // A discarded frame gets no ReplyTimeout; only its buffer is freed.
                            Marshal.FreeHGlobal(sendPacketInfo.aduFrame);
                        }
                    }
                }
            }
            finally
            {
                if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
            }

            // Checks every 100 ms. While the request queue shrinks it keeps waiting; if the size
            // stays the same, two more checks are allowed. Example: a queue stuck at 3 frames
            // waits at 100, 200 and 300 ms and ends the loop at 400 ms. Once the queue is empty,
            // one more pass follows, then it waits only while the response queue keeps shrinking.
            do
            {
                // Give a bunch more time for all the queues to empty if nesessary
                Thread.Sleep(100);

                needToWait = false;
                locked = false;

                try
                {
                    Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);

                    if (obmenexRequestQueue.Count > 0)
                    {
                        if (obmenexRequestQueue.Count < count)   // 100 ms since last item removed from queue
                        {
                            needToWait = true;
                            count = obmenexRequestQueue.Count;
                            stopCount = 0;
                        }
                        else if (stopCount < 2)                 // Less than some number of seconds since
                        {                                       // last packet sent, user should have more
                            stopCount++;                        // things to complain about by now
                            needToWait = true;
                        }
                    }
                    else if (count != 0)
                    {
                        needToWait = true;
                        count = 0;
                    }
                    else
                    {
                        bool locked2 = false;

                        try
                        {
                            Monitor.Enter(obmenexResponseQueue.SyncRoot, ref locked2);

                            if (obmenexResponseQueue.Count > 0)
                            {
                                if (obmenexResponseQueue.Count < count2)
                                {
                                    needToWait = true;
                                    count2 = obmenexResponseQueue.Count;
                                }
                            }
                        }
                        finally
                        {
                            if (locked2) Monitor.Exit(obmenexResponseQueue.SyncRoot);
                        }
                    }
                }
                finally
                {
                    if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
                }
            } while (needToWait);

            // Errors from UnInit are ignored so the response thread is still stopped and the port
            // list refreshed.
            try
            {
                if (IntPtr.Size == 8)
                    ObmenexLink64.ObmenexLink_UnInit();
                else
                    ObmenexLink32.ObmenexLink_UnInit();
            }
            catch { }

            processResponseThreadRunning = false;

            updatePortsStatus();
        }

        /// <summary>
        /// The frame in flight was already dequeued, so it is not counted.
        /// </summary>
        public System.Int32 QueueSize
        {
            get
            {
                Int32 count;
                bool locked = false;

                try
                {
                    Monitor.Enter(obmenexRequestQueue.SyncRoot, ref locked);
                    count = obmenexRequestQueue.Count;
                }
                finally
                {
                    if (locked) Monitor.Exit(obmenexRequestQueue.SyncRoot);
                }

                return count;
            }
        }

        public System.TimeSpan TypicalTimePerQueueItem
        {
            // Zero until the first window closes in TokenObtained.
            get { return typicalRequestTime; }
        }

        #region DLL Definitions

        // SerialLink.dll has methods defined with CallingConvention .Cdecl rather than the more
        // common CallingConvention = Winapi which defaults to StdCall.

        // function definitions to OS32

        private class ObmenexLink32
        {
            /// <summary>
            /// Used only in a 32-bit process.
            /// </summary>
            [DllImport("SerialLink.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_Init(Byte PortName, Byte NodeAddress, TokenObtainedDel fnTokenObtained, UpCallDel fnUpcall);

            [DllImport("SerialLink.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_SendFrame(Byte destination, IntPtr AduFrame, UInt16 Size, Byte ExpectingReply);

            [DllImport("SerialLink.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_UnInit();

            [DllImport("SerialLink.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_CanOpen(Byte PortName);
        }

        // function definitions to OS64

        private class ObmenexLink64
        {
            [DllImport("SerialLink64.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_Init(Byte PortName, Byte NodeAddress, TokenObtainedDel fnTokenObtained, UpCallDel fnUpcall);

            [DllImport("SerialLink64.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_SendFrame(Byte destination, IntPtr AduFrame, UInt16 Size, Byte ExpectingReply);

            [DllImport("SerialLink64.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_UnInit();

            [DllImport("SerialLink64.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Int16 ObmenexLink_CanOpen(Byte PortName);
        }

        // Messages dll -> app

        private delegate Byte TokenObtainedDel();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpCallDel(IntPtr adu, Byte source, UInt16 size, Int32 frameStatus);

        /// <summary>
        /// Serializes ObmenexLink_CanOpen calls between the port finder thread and other callers.
        /// </summary>
        static object lockObjectCanOpenPort;

        /// <summary>
        /// One queued or in-flight frame. aduFrame points to the unmanaged copy made in SendPacket.
        /// </summary>
        internal class SendPacketInfo 
        {
            internal Byte targetAddress;
            internal Byte expectingReply;
            internal Byte functionCode;
            internal Int32 maxTries;
            /// <summary>
            /// Counts every send, including one whose call threw.
            /// </summary>
            internal Int32 timesSent;
            /// <summary>
            /// The transactionId from SendPacket, returned on the matching reply or timeout.
            /// </summary>
            internal UInt32 packetId;
            internal UInt16 aduFrameSize;
            internal IntPtr aduFrame;
        }

        internal class ReceivePacketInfo
        {
            internal Byte sourceAddress;
            internal ObmenexLinkFrameType frameType;
            internal Int32 packetLength;
            internal Byte[] packet;
            /// <summary>
            /// The id of the request this reply or timeout settles, or 0 for an unasked frame.
            /// </summary>
            internal UInt32 packetId;
        }
        #endregion DLL Definitions

        /// <summary>
        /// The lock object is created before the first scan because CanOpenPort enters a Monitor on
        /// it, and Monitor.Enter throws on null. The first scan runs here, so AvailableLocations
        /// has a result before the finder thread runs.
        /// </summary>
        static Serial()
        {
            lockObjectCanOpenPort = new object();

            availablePorts = new List<string>();
            updatePortsStatus();

            portFinderThread = new Thread(new ThreadStart(PortFinderThread));
            portFinderThread.Name = "PortFinderThread";
            portFinderThread.IsBackground = true;
            portFinderThread.Priority = ThreadPriority.Lowest;
            portFinderThread.Start();
        }

        /// <summary>
        /// Loops for the life of the process. As a background thread it does not keep the process
        /// alive.
        /// </summary>
        private static void PortFinderThread()
        {
            while(true)
            {
                updatePortsStatus();
                Thread.Sleep(10 * 1000);
            }
        }

        private static Thread portFinderThread;

        private static List<string> availablePorts;

        /// <summary>
        /// Builds the new list outside the lock, then swaps the contents under the lock so
        /// AvailableLocations never sees a half-built list. The strings sort as text, so ports 2
        /// and 10 come out as "10", "2".
        /// </summary>
        private static void updatePortsStatus()
        {
            List<string> newAvailablePorts = new List<string>();

            foreach (string port in SerialPort.GetPortNames())
            {
                // "COM3" becomes "3".
                string serialPortString = port.Replace("COM", "");

                if (Serial.CanOpenPort(serialPortString) == true)
                {
                    newAvailablePorts.Add(serialPortString);
                }
            }

            newAvailablePorts.Sort();

            bool locked = false;

            try
            {
                // The list object itself serves as the lock, shared with AvailableLocations.
                Monitor.Enter(availablePorts, ref locked);
                availablePorts.Clear();
                availablePorts.AddRange(newAvailablePorts);
            }
            finally
            {
                if (locked) Monitor.Exit(availablePorts);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can use it without the lock. Port "3" becomes a location with
        /// "3" and "COM3".
        /// </summary>
        internal static List<ObmenexLocation> AvailableLocations()
        {
            List<ObmenexLocation> availableLocations = new List<ObmenexLocation>();

            ObmenexLocation obmenexLocation;

            bool locked = false;

            try
            {
                Monitor.Enter(availablePorts, ref locked);

                foreach (string serialPort in availablePorts)
                {
                    obmenexLocation = new ObmenexLocation(InterfaceType.Serial, serialPort, "COM" + serialPort);
                    availableLocations.Add(obmenexLocation);
                }
            }
            finally
            {
                if (locked) Monitor.Exit(availablePorts);
            }
            return availableLocations;
        }

        /// <summary>
        /// Accepts "3" or "COM3". The lock keeps the finder thread and other callers from calling
        /// ObmenexLink_CanOpen at the same time. A name that is not a number from 0 to 255 makes
        /// Convert.ToByte throw, and the exception is wrapped in ApplicationException.
        /// </summary>
        internal static bool CanOpenPort(string port)
        {
            Int16 intRetCode = 0;
            port = port.Replace("COM", "");

            bool locked = false;
            
            try
            {
                Monitor.Enter(lockObjectCanOpenPort, ref locked);

                if (IntPtr.Size == 8)
                {
                    try { intRetCode = ObmenexLink64.ObmenexLink_CanOpen(Convert.ToByte(port)); }
                    catch (Exception e) { throw new ApplicationException("Error trying to call ObmenexLink_CanOpen(portNumber)", e); }
                }
                else
                {
                    try { intRetCode = ObmenexLink32.ObmenexLink_CanOpen(Convert.ToByte(port)); }
                    catch (Exception e) { throw new ApplicationException("Error trying to call ObmenexLink_CanOpen(portNumber)", e); }
                }
            }
            finally
            {
                if (locked) Monitor.Exit(lockObjectCanOpenPort);
            }


            if (intRetCode == 1) return true;
            else
                return false;
        }

        public bool IsOpen
        {
            // True only between a successful ObmenexLink_Init and Close or finalization.
            get { return portOpen; }
        }
    }
}
