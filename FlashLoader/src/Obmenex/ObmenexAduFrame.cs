/*
 * One frame's bytes: byte 0 the frame type (0x01 request expecting a reply, 0x02 reply, 0x03
 * request expecting none), byte 1 the function code, then the payload. ConstructAduFrame turns a
 * reply into the response class of its function code.
 */
using Talvevan.Obmenex.Frames;

namespace Talvevan.Obmenex
{
    public class ObmenexAduFrame : ObmenexLduFrame
    {
        public const int IndexOfAduFunctionCode = 1;

        public ObmenexAduFrame(byte[] Adu)
        {
            this.Adu = Adu;
        }

        public byte[] Adu { get; private set; }

        /// <summary>
        /// A function code with no response class of its own gives a plain ObmenexAduFrame.
        /// </summary>
        public static ObmenexAduFrame ConstructAduFrame(byte[] Adu)
        {
            switch (Adu[IndexOfAduFunctionCode])
            {
                case 0xEC:
                    return new EraseApplicationResponse(Adu);
                case 0xED:
                    return new FlashDataResponse(Adu);
                case 0xEE:
                    return new BootloaderStatusResponse(Adu);
                default:
                    return new ObmenexAduFrame(Adu);
            }
        }
    }
}
