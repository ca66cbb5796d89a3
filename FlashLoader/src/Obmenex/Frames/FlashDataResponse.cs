/*
 * Wraps a raw flash data reply ADU and exposes the four-byte address it carries, read on demand
 * from the bytes held by the base frame.
 */
using System;
using Talvevan.Utility;

namespace Talvevan.Obmenex.Frames
{
    public class FlashDataResponse : ObmenexAduFrame
    {
        public FlashDataResponse(byte[] Adu) : base(Adu)
        {
            LduFrameType = ObmenexLduFrame.eLduFrameType.eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY;
        }

        /// <summary>
        /// Address received from the controller.
        /// </summary>
        public UInt32 Address
        {
            get
            {
                byte[] AddressBytes = new byte[4];

                // Reads ADU bytes 2 to 5; an ADU shorter than six bytes makes Array.Copy throw.
                Array.Copy(Adu, 2, AddressBytes, 0, AddressBytes.Length);

                UInt32 i32;
                ByteOrder.BigEndianToNative(AddressBytes, out i32);

                return (i32);
            }
        }

        public override string ToString()
        {
            return ("Obmenex Flash Data ADU Response");
        }
    }
}
