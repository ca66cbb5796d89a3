#region File Information
//*****************************************************************************
// FILE:    BootloaderRequestFrames.cs
//
// SUMMARY:
//
// This file contains the specific request frames for the Bootloader Protocol.
// In general these frames are sent from this controller to a device
// running the bootloader.
//
//*****************************************************************************
#endregion

#region Using Directives

using Talvevan.SRecord;

#endregion

namespace Talvevan.Obmenex.Frames
{
    /// <summary>
    /// A Obmenex Software Reset Request ADU Frame.  This request does not
    /// expect a reply.
    /// </summary>
    public class SoftwareResetRequest : ObmenexAduFrame
    {
        #region Private Static Members

        /// <summary>
        /// The Adu Header of the software reset request.
        /// </summary>
        private static byte[] AduHeader = { 0x03, 0xEF, 0x22, 0x33, 0x44, 0x55 };

        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for the SoftwareResetRequest.  This constructor
        /// followed by a setting of a valid destination and IsBroadcast
        /// define the ADU destination.
        /// </summary>
        public SoftwareResetRequest() : base(SoftwareResetRequest.AduHeader)
        {
            // It is built with the not-expecting-reply frame type, as SwitchToBootRequest is.
            // Its six header bytes come from the static AduHeader array passed to the base
            // constructor, so every instance starts from that same array.
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The SoftwareResetRequest as a string.</returns>
        public override string ToString()
        {
            // A fixed description naming the request type only; it shows neither the header bytes
            // nor the destination.
            return "Obmenex Software Reset Request ADU Frame";
        }

        #endregion
    }

    /// <summary>
    /// A Verify Application Request. Represents the request for the verification
    /// of the application S-Record Block just downloaded to the device.  This
    /// is the verification ADU frame for the application S-Record Data.
    /// </summary>
    public class VerifyApplicationRequest : ObmenexAduFrame
    {
        #region Private Static Members

        /// <summary>
        /// The Adu Header describing the type of S-Record Block the verification
        /// is being sent for.
        /// </summary>
        private static byte[] AduHeader = { 0x01, 0xEE, 0x12, 0x34, 0x56, 0x78 };

        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for the VerifyApplicationRequest.  This constructor
        /// followed by a setting of a valid destination and IsBroadcast
        /// define the ADU destination.
        /// </summary>
        public VerifyApplicationRequest() : base(VerifyApplicationRequest.AduHeader)
        {
            // Expects a reply. The header begins with the same two bytes as
            // BootloaderStatusRequest's and adds four more, so the two frames differ only in those
            // trailing bytes.
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The VerifyApplicationRequest as a string.</returns>
        public override string ToString()
        {
            // Fixed description in the same form as the other requests in this file.
            return "Obmenex Verify Application Request ADU Frame";
        }

        #endregion
    }

    /// <summary>
    /// A Erase Application Request. Represents the request for the erasure of
    /// the application S-Record Block.
    /// </summary>
    public class EraseApplicationRequest : ObmenexAduFrame
    {
        #region Private Static Members

        /// <summary>
        /// The Adu Header of the erase application request.
        /// </summary>
        private static byte[] AduHeader = { 0x01, 0xEC }; 
        
        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for the EraseApplicationRequest.  This constructor
        /// followed by a setting of a valid destination and IsBroadcast
        /// define the ADU destination.
        /// </summary>
        public EraseApplicationRequest() : base(EraseApplicationRequest.AduHeader)
        {
            // Expects a reply; its header is only two bytes, with nothing after them.
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The EraseApplicationRequest as a string.</returns>
        public override string ToString()
        {
            // Fixed description naming the erase request.
            return "Obmenex Erase Application Request ADU Frame";
        }

        #endregion
    }

    /// <summary>
    /// A Get Bootloader Status Request ADU Frame.  This command is used to
    /// get the current status of the bootloader.
    /// </summary>
    public class BootloaderStatusRequest : ObmenexAduFrame
    {
        #region Private Static Members

        /// <summary>
        /// The Adu Header of the bootloader status request.
        /// </summary>
        private static byte[] AduHeader = { 0x01, 0xEE };

        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for the BootloaderStatusRequest.  This constructor
        /// followed by a setting of a valid destination and IsBroadcast
        /// define the ADU destination.
        /// </summary>
        public BootloaderStatusRequest()
            : base(BootloaderStatusRequest.AduHeader)
        {
            // Expects a reply. Its two header bytes are identical to the first two of
            // VerifyApplicationRequest, so the header length is what separates the two.
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The BootloaderStatusRequest as a string.</returns>
        public override string ToString()
        {
            // The label says Get Status rather than Bootloader Status, so a text search for the
            // class name will not match it.
            return "Obmenex Get Status Request ADU Frame";
        }

        #endregion
    }

    /// <summary>
    /// A Flash Data Request.  Carries one S-Record's data, or one block of a
    /// binary image, to be programmed at its address: the four address bytes,
    /// most significant first, then the data.
    /// </summary>
    public class FlashDataRequest : ObmenexAduFrame
    {
        #region Constructors

        /// <summary>
        /// The Constructor for a FlashDataRequest from a data S-Record.
        /// </summary>
        public FlashDataRequest(AbstractSRecord Record) : this(Record.Address, Record.Data)
        {
        }

        /// <summary>
        /// The Constructor for a FlashDataRequest from an address and its data.
        /// </summary>
        public FlashDataRequest(uint Address, byte[] Data) : base(FlashDataRequest.BuildAdu(Address, Data))
        {
            this.Address = Address;
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The address the data is programmed at; the device's reply names it again.
        /// </summary>
        public uint Address { get; private set; }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Lays out the request header, the address and the data.
        /// </summary>
        private static byte[] BuildAdu(uint Address, byte[] Data)
        {
            byte[] Adu = new byte[6 + Data.Length];

            Adu[0] = 0x01;
            Adu[1] = 0xED;
            Adu[2] = (byte)(Address >> 24);
            Adu[3] = (byte)(Address >> 16);
            Adu[4] = (byte)(Address >> 8);
            Adu[5] = (byte)Address;
            Data.CopyTo(Adu, 6);

            return Adu;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The FlashDataRequest as a string.</returns>
        public override string ToString()
        {
            return "Obmenex Flash Data Request ADU Frame";
        }

        #endregion
    }

    /// <summary>
    /// A Switch To Boot Request.  Makes the device start its bootloader when
    /// it next leaves it.  This request does not expect a reply.
    /// </summary>
    public class SwitchToBootRequest : ObmenexAduFrame
    {
        #region Private Static Members

        /// <summary>
        /// The Adu Header of the switch to boot request.
        /// </summary>
        private static byte[] AduHeader = { 0x03, 0xEB };

        #endregion

        #region Constructors

        /// <summary>
        /// The Constructor for the SwitchToBootRequest.
        /// </summary>
        public SwitchToBootRequest() : base(SwitchToBootRequest.AduHeader)
        {
            this.LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A method for displaying the ADU frame request as a string.
        /// </summary>
        /// <returns>The SwitchToBootRequest as a string.</returns>
        public override string ToString()
        {
            return "Obmenex Switch To Boot Request ADU Frame";
        }

        #endregion
    }
}
