/*
 * STAND-IN for a module's object model, part of the device stand-in (DeviceStandIn.cs). It holds
 * what a model file gives (classes with instances and members, each member with a value, its
 * representation and attributes; UI pages with menus and their elements; consumer data by function
 * block) and answers the object-model requests of ObmenexConnection's table of function codes.
 *
 * Model file, one entry a line, '#' starts a comment:
 *   member CLASS INSTANCE MEMBER REPRESENTATION VALUE [Name=TEXT] [Units=TEXT] [Minimum=VALUE] [Maximum=VALUE]
 *   classname CLASS NAMEID
 *   page INTERFACESET PAGE
 *   menu INTERFACESET PAGE MENU
 *   element INTERFACESET MENU MENUINSTANCE CLASS.INSTANCE.MEMBER
 *   consumer FUNCTIONBLOCK CLASS.INSTANCE.MEMBER
 * REPRESENTATION is Integer, Float, String, Cmi or IntegerList; a VALUE is written 42, 21.5, text,
 * 1.2.3 or 1,2,3 (no spaces).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Talvevan.StandIn
{
    public class DeviceModel
    {
        private static readonly string[] Representations = { "Integer", "Float", "String", "Cmi", "IntegerList" };
        private static readonly string[] AttributeNames = { "Value", "Name", "Units", "Minimum", "Maximum" };

        /// <summary>
        /// A typed value: its representation number and an Int64, Single, string, int[3] or
        /// List of int.
        /// </summary>
        public class Typed
        {
            public byte Representation;
            public object Value;
        }

        /// <summary>
        /// Members by "class.instance.member", each with its attributes by attribute number
        /// (0 is the value).
        /// </summary>
        public readonly Dictionary<string, Dictionary<byte, Typed>> Members = new Dictionary<string, Dictionary<byte, Typed>>();
        private readonly List<int[]> memberIds = new List<int[]>();
        private readonly Dictionary<int, int> classNames = new Dictionary<int, int>();
        private readonly List<string> ui = new List<string>();
        private readonly List<string> consumers = new List<string>();

        public static DeviceModel Read(IEnumerable<string> lines)
        {
            DeviceModel model = new DeviceModel();

            foreach (string line in lines)
            {
                string[] words = line.Split(new[] { '#' }, 2)[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;

                switch (words[0])
                {
                    case "member":
                        int[] id = { int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]) };
                        byte representation = (byte)Array.IndexOf(Representations, words[4]);
                        Dictionary<byte, Typed> attributes = new Dictionary<byte, Typed>();
                        attributes[0] = Parse(representation, words[5]);
                        foreach (string attribute in words.Skip(6))
                        {
                            string[] pair = attribute.Split('=');
                            byte number = (byte)Array.IndexOf(AttributeNames, pair[0]);
                            attributes[number] = Parse(number <= 2 ? (byte)2 : representation, pair[1]);
                        }
                        model.memberIds.Add(id);
                        model.Members[string.Join(".", id)] = attributes;
                        break;

                    case "classname":
                        model.classNames[int.Parse(words[1])] = int.Parse(words[2]);
                        break;

                    case "page":
                    case "menu":
                    case "element":
                        model.ui.Add(string.Join(" ", words));
                        break;

                    case "consumer":
                        model.consumers.Add(words[1] + " " + words[2]);
                        break;

                    default:
                        throw new FormatException("Unknown model entry: " + line);
                }
            }

            return model;
        }

        /// <summary>
        /// Bit 0: multiple attributes supported (the model has members), bit 1: consumer data.
        /// </summary>
        public byte Flags
        {
            get { return (byte)((Members.Count > 0 ? 1 : 0) | (consumers.Count > 0 ? 2 : 0)); }
        }

        /// <summary>
        /// The reply payload to an object-model request (from byte 2 of the ADU), or null when the
        /// function code is not one of the model's.
        /// </summary>
        public List<byte> Answer(byte functionCode, Reader request)
        {
            Writer reply = new Writer();

            switch (functionCode)
            {
                case 0x02:
                    reply.Ids(memberIds.Select(m => m[0]).Concat(classNames.Keys).Distinct().OrderBy(c => c));
                    break;

                case 0x03:
                    reply.Ids(IdsInClass(request.Id(), 1));
                    break;

                case 0x04:
                    reply.Record(request.Cmi(), this, new byte[] { 0 });
                    break;

                case 0x05:
                    string member = request.Cmi();
                    Members[member][0] = request.Value();
                    reply.Record(member, this, new byte[] { 0 });
                    break;

                case 0x06:
                    reply.Ids(IdsInClass(request.Id(), 2));
                    break;

                case 0x07:
                    int nameId;
                    classNames.TryGetValue(request.Id(), out nameId);
                    reply.Id(nameId);
                    break;

                case 0x08:
                    string all = request.Cmi();
                    reply.Record(all, this, Members[all].Keys.OrderBy(a => a).ToArray());
                    break;

                case 0x09:
                    List<string> asked = Enumerable.Range(0, request.Count()).Select(i => request.Cmi()).ToList();
                    byte[] attributeIds = Enumerable.Range(0, request.Count()).Select(i => (byte)request.Count()).ToArray();
                    reply.Count(asked.Count);
                    foreach (string one in asked) reply.Record(one, this, attributeIds);
                    break;

                case 0x0A:
                    reply.Ids(UiEntries("page " + request.Id() + " ").Select(int.Parse));
                    break;

                case 0x0B:
                    reply.Ids(UiEntries("menu " + request.Id() + " " + request.Id() + " ").Select(int.Parse));
                    break;

                case 0x0C:
                    List<string> elements = UiEntries("element " + request.Id() + " " + request.Id() + " " + request.Id() + " ");
                    reply.Count(elements.Count);
                    foreach (string element in elements) reply.Cmi(element);
                    break;

                case 0x0D:
                    string block = request.Id() + " ";
                    int startingInstance = request.Id();
                    List<string> data = consumers.Where(c => c.StartsWith(block) && int.Parse(c.Split(' ', '.')[2]) >= startingInstance).Select(c => c.Substring(block.Length)).ToList();
                    reply.Count(data.Count);
                    foreach (string one in data) reply.Record(one, this, new byte[] { 0 });
                    break;

                default:
                    return null;
            }

            return reply.Bytes;
        }

        /// <summary>
        /// The distinct instances (part 1) or member ids (part 2) of a class's members.
        /// </summary>
        private IEnumerable<int> IdsInClass(int classId, int part)
        {
            return memberIds.Where(m => m[0] == classId).Select(m => m[part]).Distinct().OrderBy(i => i);
        }

        private List<string> UiEntries(string prefix)
        {
            return ui.Where(u => u.StartsWith(prefix)).Select(u => u.Substring(prefix.Length)).ToList();
        }

        private static Typed Parse(byte representation, string text)
        {
            Typed typed = new Typed { Representation = representation };

            switch (representation)
            {
                case 0: typed.Value = long.Parse(text); break;
                case 1: typed.Value = float.Parse(text, CultureInfo.InvariantCulture); break;
                case 2: typed.Value = text; break;
                case 3: typed.Value = text.Split('.').Select(int.Parse).ToArray(); break;
                case 4: typed.Value = text.Split(',').Select(int.Parse).ToList(); break;
                default: throw new FormatException("Unknown representation: " + text);
            }

            return typed;
        }

        /// <summary>
        /// Reads a request from byte 2 of its ADU.
        /// </summary>
        public class Reader
        {
            private readonly byte[] adu;
            private int index = 2;

            public Reader(byte[] adu)
            {
                this.adu = adu;
            }

            public int Id()
            {
                index += 2;
                return (adu[index - 2] << 8) | adu[index - 1];
            }

            public int Count()
            {
                return adu[index++];
            }

            public string Cmi()
            {
                return Id() + "." + Id() + "." + Id();
            }

            public Typed Value()
            {
                Typed typed = new Typed { Representation = adu[index++] };

                switch (typed.Representation)
                {
                    case 0: typed.Value = Number(8); break;
                    case 1: typed.Value = BitConverter.ToSingle(BitConverter.GetBytes((int)Number(4)), 0); break;
                    case 2: int length = Count(); typed.Value = Encoding.ASCII.GetString(adu, index, length); index += length; break;
                    case 3: typed.Value = new[] { Id(), Id(), Id() }; break;
                    default: typed.Value = Enumerable.Range(0, Count()).Select(i => (int)Number(4)).ToList(); break;
                }

                return typed;
            }

            private long Number(int size)
            {
                long value = 0;
                for (int i = 0; i < size; i++) value = (value << 8) | adu[index++];
                return size == 4 ? (int)value : value;
            }
        }

        /// <summary>
        /// Lays out a reply payload.
        /// </summary>
        public class Writer
        {
            public readonly List<byte> Bytes = new List<byte>();

            public void Id(int id)
            {
                Bytes.Add((byte)(id >> 8));
                Bytes.Add((byte)id);
            }

            public void Count(int count)
            {
                Bytes.Add((byte)count);
            }

            public void Ids(IEnumerable<int> ids)
            {
                List<int> list = ids.ToList();
                Count(list.Count);
                foreach (int id in list) Id(id);
            }

            public void Cmi(string cmi)
            {
                foreach (string id in cmi.Split('.')) Id(int.Parse(id));
            }

            /// <summary>
            /// The member, then those of the given attributes it has.
            /// </summary>
            public void Record(string member, DeviceModel model, byte[] attributeIds)
            {
                Dictionary<byte, Typed> attributes = model.Members[member];
                byte[] present = attributeIds.Where(attributes.ContainsKey).ToArray();

                Cmi(member);
                Count(present.Length);
                foreach (byte attributeId in present)
                {
                    Bytes.Add(attributeId);
                    Value(attributes[attributeId]);
                }
            }

            private void Value(Typed typed)
            {
                Bytes.Add(typed.Representation);

                switch (typed.Representation)
                {
                    case 0: Number((long)typed.Value, 8); break;
                    case 1: Number(BitConverter.ToInt32(BitConverter.GetBytes((float)typed.Value), 0), 4); break;
                    case 2: byte[] text = Encoding.ASCII.GetBytes((string)typed.Value); Count(text.Length); Bytes.AddRange(text); break;
                    case 3: foreach (int id in (int[])typed.Value) Id(id); break;
                    default: List<int> list = (List<int>)typed.Value; Count(list.Count); foreach (int item in list) Number(item, 4); break;
                }
            }

            private void Number(long value, int size)
            {
                for (int i = size - 1; i >= 0; i--) Bytes.Add((byte)(value >> (8 * i)));
            }
        }
    }
}
