/*
 * Read-only view of one parsed S-record line, split into start code, type, byte count, address,
 * data and checksum fields, mostly kept as text. In the S-record format the byte count covers the
 * address, data and checksum bytes, and the record type fixes whether the address takes 2, 3 or 4
 * bytes.
 */
using System;

namespace Talvevan.SRecord
{
    /// <summary>
    /// Interface for the source record associated with the flash loader.
    /// </summary>
    public interface ISRecord
    {
        UInt32 Identifier { get; }
        string Record { get; }

        /// <summary>
        /// Identifier for a record.
        /// </summary>
        char StartCode { get; }

        /// <summary>
        /// Type of the current Source Record.
        /// </summary>
        string RecordTypeString { get; }

        /// <summary>
        /// Number of bytes in the current record including the checksum.
        /// </summary>
        byte ByteCount { get; }

        /// <summary>
        /// 2, 3, or 4 byte address at which the data field is to be loaded into memory.
        /// </summary>
        string AddressString { get; }

        /// <summary>
        /// Data string for the current record.
        /// </summary>
        string DataString { get; }

        /// <summary>
        /// 8 bit checksum. This is blank if there is no checksum.
        /// </summary>
        string ChecksumString { get; }
    }
}
