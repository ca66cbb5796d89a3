using System;
using System.Collections.Generic;
using System.Text;

namespace Talvevan.MelreNor.Obmenex.Connection
{
    /// <summary>
    /// Lays out an object-model request as ObmenexConnection's table of function codes says: ids
    /// as two bytes, counts as one, values with their DataRepresentation, all big-endian.
    /// </summary>
    internal class PayloadWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        internal PayloadWriter(byte frameType, byte functionCode)
        {
            bytes.Add(frameType);
            bytes.Add(functionCode);
        }

        internal PayloadWriter Id(Int32 id)
        {
            bytes.Add((byte)(id >> 8));
            bytes.Add((byte)id);
            return this;
        }

        internal PayloadWriter Count(Int32 count)
        {
            bytes.Add((byte)count);
            return this;
        }

        internal PayloadWriter Cmi(Cmi cmi)
        {
            return Id(cmi.ClassId).Id(cmi.Instance).Id(cmi.Member);
        }

        /// <summary>
        /// The representation byte, then Integer as 8 bytes, Float as 4 (IEEE 754), String as a
        /// length byte and ASCII, Cmi as three ids, IntegerList as a count and 4 bytes each.
        /// </summary>
        internal PayloadWriter Value(DataRepresentation representation, object value)
        {
            bytes.Add((byte)representation);

            switch (representation)
            {
                case DataRepresentation.Integer:
                    Number(Convert.ToInt64(value), 8);
                    break;

                case DataRepresentation.Float:
                    Number(BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0), 4);
                    break;

                case DataRepresentation.String:
                    byte[] text = Encoding.ASCII.GetBytes((string)value);
                    Count(text.Length);
                    bytes.AddRange(text);
                    break;

                case DataRepresentation.Cmi:
                    Cmi((Cmi)value);
                    break;

                case DataRepresentation.IntegerList:
                    List<Int32> list = (List<Int32>)value;
                    Count(list.Count);
                    foreach (Int32 item in list) Number(item, 4);
                    break;
            }

            return this;
        }

        internal byte[] ToArray()
        {
            return bytes.ToArray();
        }

        private void Number(Int64 value, Int32 size)
        {
            for (Int32 i = size - 1; i >= 0; i--)
                bytes.Add((byte)(value >> (8 * i)));
        }
    }

    /// <summary>
    /// Reads a reply laid out as PayloadWriter lays out requests, from the byte after the function
    /// code.
    /// </summary>
    internal class PayloadReader
    {
        private readonly byte[] adu;
        private Int32 index = 2;

        internal PayloadReader(byte[] adu)
        {
            this.adu = adu;
        }

        internal Int32 Id()
        {
            index += 2;
            return (adu[index - 2] << 8) | adu[index - 1];
        }

        internal Int32 Count()
        {
            return adu[index++];
        }

        internal List<Int32> Ids()
        {
            List<Int32> ids = new List<Int32>();
            for (Int32 n = Count(); n > 0; n--) ids.Add(Id());
            return ids;
        }

        internal Cmi Cmi()
        {
            return new Cmi(Id(), Id(), Id());
        }

        internal List<Cmi> Cmis()
        {
            List<Cmi> cmis = new List<Cmi>();
            for (Int32 n = Count(); n > 0; n--) cmis.Add(Cmi());
            return cmis;
        }

        internal object Value(out DataRepresentation representation)
        {
            representation = (DataRepresentation)adu[index++];

            switch (representation)
            {
                case DataRepresentation.Integer:
                    return Number(8);

                case DataRepresentation.Float:
                    return BitConverter.ToSingle(BitConverter.GetBytes((Int32)Number(4)), 0);

                case DataRepresentation.String:
                    Int32 length = Count();
                    index += length;
                    return Encoding.ASCII.GetString(adu, index - length, length);

                case DataRepresentation.Cmi:
                    return Cmi();

                default:
                    List<Int32> list = new List<Int32>();
                    for (Int32 n = Count(); n > 0; n--) list.Add((Int32)Number(4));
                    return list;
            }
        }

        /// <summary>
        /// A member and its attributes: the member's Cmi, a count, then each attribute id with its
        /// value. The Value attribute, when present, also gives Value and Representation.
        /// </summary>
        internal ObmenexAttributes Attributes()
        {
            ObmenexAttributes attributes = new ObmenexAttributes(Cmi());

            for (Int32 n = Count(); n > 0; n--)
            {
                AttributeId attributeId = (AttributeId)adu[index++];
                DataRepresentation representation;
                attributes.Attributes[attributeId] = Value(out representation);

                if (attributeId == AttributeId.Value) attributes.Representation = representation;
            }

            return attributes;
        }

        internal List<ObmenexAttributes> AttributesList()
        {
            List<ObmenexAttributes> list = new List<ObmenexAttributes>();
            for (Int32 n = Count(); n > 0; n--) list.Add(Attributes());
            return list;
        }

        private Int64 Number(Int32 size)
        {
            Int64 value = 0;
            for (Int32 i = 0; i < size; i++) value = (value << 8) | adu[index++];

            // Sign-extends a 4-byte number.
            return size < 8 ? (Int32)value : value;
        }
    }
}
