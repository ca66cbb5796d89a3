/*
 * Conversions between the big-endian numbers of a frame and this machine's own.
 */
using System;

namespace Talvevan.Utility
{
    public static class ByteOrder
    {
        /// <summary>
        /// Reads the first four bytes, most significant first.
        /// </summary>
        public static void BigEndianToNative(byte[] Bytes, out UInt32 Value)
        {
            Value = ((UInt32)Bytes[0] << 24) | ((UInt32)Bytes[1] << 16) | ((UInt32)Bytes[2] << 8) | Bytes[3];
        }
    }
}
