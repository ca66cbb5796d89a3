/*
 * The device's acknowledgement of an erase application request; the erase itself is followed by
 * polling the bootloader status.
 */
namespace Talvevan.Obmenex.Frames
{
    public class EraseApplicationResponse : ObmenexAduFrame
    {
        public EraseApplicationResponse(byte[] Adu) : base(Adu)
        {
            LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY;
        }

        public override string ToString()
        {
            return ("Obmenex Erase Application ADU Response");
        }
    }
}
