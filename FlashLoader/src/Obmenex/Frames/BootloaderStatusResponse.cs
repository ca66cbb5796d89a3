/*
 * Interprets a bootloader status reply ADU, exposing the byte just after the function code as one
 * of the bootloader progress states, from idle through completion or failure.
 */
namespace Talvevan.Obmenex.Frames
{
    public class BootloaderStatusResponse : ObmenexAduFrame
    {
        public BootloaderStatusResponse(byte[] Adu) : base(Adu)
        {
            LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY;
        }

        /// <summary>
        /// Values match the one-byte codes in the reply, and the byte underlying type lets Status
        /// cast the raw byte directly.
        /// </summary>
        public enum eBootloaderStatus : byte
        {
            eBOOTLOADER_STATUS_IDLE = 0x00,
            eBOOTLOADER_STATUS_CREATING_BACKUP = 0x01,
            eBOOTLOADER_STATUS_ERASING_BACKUP = 0x02,
            eBOOTLOADER_STATUS_VERIFYING_BACKUP = 0x03,
            eBOOTLOADER_STATUS_ERASING_APPLICATION = 0x04,
            eBOOTLOADER_STATUS_ERASING_COMPLETE = 0x05,
            eBOOTLOADER_STATUS_PROGRAMMING_APPLICATION = 0x06,
            eBOOTLOADER_STATUS_VERIFYING_PROGRAMMED_APPLICATION = 0x07,
            eBOOTLOADER_STATUS_COMPLETED_OK = 0x08,
            eBOOTLOADER_STATUS_FAILURE = 0x09
        }

        private int IndexOfAduStatus
        {
            get
            {
                return (ObmenexAduFrame.IndexOfAduFunctionCode + 1);
            }
        }

        public eBootloaderStatus Status
        {
            get
            {
                // A byte outside 0x00 to 0x09 still casts without error, giving an unnamed enum
                // value that matches no member.
                return ((eBootloaderStatus)Adu[IndexOfAduStatus]);
            }
        }

        public override string ToString()
        {
            return ("Obmenex Get Status Response ADU Frame");
        }
    }
}
