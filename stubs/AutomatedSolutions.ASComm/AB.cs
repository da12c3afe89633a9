// Part of the ASComm stand-in: the Allen-Bradley drivers (AB.Logix, AB.Legacy) and the CIP tag
// types. Both drivers reach the same in-memory Logix controller for a route path: a table of named
// tags, each with a Logix type and its elements. A write creates a missing tag (typed as the item
// asks, or from the values when the item type is Auto) and converts values into an existing tag's
// type; a read of a missing tag fails with ObjectDoesNotExist.
namespace AutomatedSolutions.ASCommStd.AB
{
    internal sealed class LogixMemory
    {
        public static readonly IReadOnlyDictionary<Type, string> TypeNames = new Dictionary<Type, string>
        {
            [typeof(bool)] = "BOOL", [typeof(sbyte)] = "SINT", [typeof(byte)] = "USINT",
            [typeof(short)] = "INT", [typeof(ushort)] = "UINT", [typeof(int)] = "DINT",
            [typeof(uint)] = "UDINT", [typeof(long)] = "LINT", [typeof(ulong)] = "ULINT",
            [typeof(float)] = "REAL", [typeof(double)] = "LREAL", [typeof(string)] = "STRING"
        };

        // Logix tag names are not case-sensitive.
        private readonly Dictionary<string, (Type Type, object[] Values)> _tags = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The first elements of a tag (all when elements is below 1), as type (its own type when null).</summary>
        public object[] Read(string name, Type? type, int elements)
        {
            name ??= string.Empty;
            lock (_tags)
            {
                if (!_tags.TryGetValue(name, out var tag))
                    throw new DeviceException(DeviceEventArgs.ErrorCodes.ObjectDoesNotExist, $"Tag <{name}> does not exist");

                var count = elements < 1 ? tag.Values.Length : elements;
                if (count > tag.Values.Length)
                    throw StandInDevices.Bad($"Tag <{name}> has {tag.Values.Length} element(s), {count} requested");

                return tag.Values.Take(count).Select(v => type is null ? v : StandInDevices.Convert(v, type)).ToArray();
            }
        }

        /// <summary>Stores the values from element 0 on and returns them as stored.</summary>
        public object[] Write(string name, Type? type, object? value)
        {
            name ??= string.Empty;
            var elements = StandInDevices.Elements(value);
            if (elements.Length == 0)
                throw StandInDevices.Bad($"No value to write to <{name}>");

            lock (_tags)
            {
                var exists = _tags.TryGetValue(name, out var tag);
                var target = exists ? tag.Type : type ?? elements[0]?.GetType();
                if (target is null || !TypeNames.ContainsKey(target))
                    throw StandInDevices.Bad($"Value <{elements[0]}> has no Logix type");

                var values = elements.Select(e => StandInDevices.Convert(e, target)).ToArray();
                if (exists && values.Length < tag.Values.Length)
                {
                    var stored = (object[])tag.Values.Clone();
                    values.CopyTo(stored, 0);
                    _tags[name] = (target, stored);
                }
                else
                {
                    _tags[name] = (target, values);
                }

                return values;
            }
        }

        public (string Name, string Type, int Elements)[] List()
        {
            lock (_tags)
                return _tags.Select(x => (x.Key, TypeNames[x.Value.Type], x.Value.Values.Length)).ToArray();
        }
    }
}

namespace AutomatedSolutions.ASCommStd.AB.Logix
{
    public enum Model
    {
        L7x,
        L8x
    }

    public enum TagType
    {
        Auto,
        UInt8,
        Int8,
        UInt16,
        Int16,
        UInt32,
        Int32,
        UInt64,
        Int64,
        String,
        Real,
        LReal
    }

    public class Item : ASCommStd.Item
    {
        public TagType HWTagType { get; set; }
    }

    /// <summary>A ControlLogix/CompactLogix controller: symbolic tag reads and writes.</summary>
    public class Device : ASCommStd.Device
    {
        private readonly LogixMemory _memory;

        public Device(string routePath, Model model, int timeoutConnect, int timeoutTransaction)
            : base(routePath, timeoutConnect, timeoutTransaction)
        {
            Model = model;
            _memory = StandInDevices.Get<LogixMemory>("AB", routePath);
        }

        public Model Model { get; }

        protected override void ReadItem(ASCommStd.Item item) =>
            item.Values = _memory.Read(item.HWTagName, ClrType(item), item.Elements);

        protected override void WriteItem(ASCommStd.Item item, object? value) =>
            item.Values = _memory.Write(item.HWTagName, ClrType(item), value);

        private static Type? ClrType(ASCommStd.Item item) => (item as Item)?.HWTagType switch
        {
            TagType.UInt8 => typeof(byte),
            TagType.Int8 => typeof(sbyte),
            TagType.UInt16 => typeof(ushort),
            TagType.Int16 => typeof(short),
            TagType.UInt32 => typeof(uint),
            TagType.Int32 => typeof(int),
            TagType.UInt64 => typeof(ulong),
            TagType.Int64 => typeof(long),
            TagType.String => typeof(string),
            TagType.Real => typeof(float),
            TagType.LReal => typeof(double),
            _ => null
        };
    }
}

namespace AutomatedSolutions.ASCommStd.AB.Logix.Net
{
    public class Channel : ASCommStd.Channel
    {
    }
}

namespace AutomatedSolutions.ASCommStd.AB.Legacy
{
    public enum Model
    {
        ControlLogix
    }

    public class Item : ASCommStd.Item
    {
    }

    /// <summary>The older Allen-Bradley driver: untyped items, each read or written in the tag's own type.</summary>
    public class Device : ASCommStd.Device
    {
        private readonly LogixMemory _memory;

        public Device(string routePath, Model model, int timeoutConnect, int timeoutTransaction)
            : base(routePath, timeoutConnect, timeoutTransaction)
        {
            Model = model;
            _memory = StandInDevices.Get<LogixMemory>("AB", routePath);
        }

        public Model Model { get; }

        protected override void ReadItem(ASCommStd.Item item) =>
            item.Values = _memory.Read(item.HWTagName, null, item.Elements);

        protected override void WriteItem(ASCommStd.Item item, object? value) =>
            item.Values = _memory.Write(item.HWTagName, null, value);
    }
}

namespace AutomatedSolutions.ASCommStd.AB.Legacy.Net
{
    public enum Driver
    {
        Socket
    }

    public class Channel : ASCommStd.Channel
    {
        public Channel(Driver driver)
        {
            Driver = driver;
        }

        public Driver Driver { get; }
    }
}

namespace AutomatedSolutions.ASCommStd.AB.Protocol.CIP.DataType
{
    /// <summary>CIP tag data types.</summary>
    public enum TagType
    {
        Boolean,
        SInt8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float,
        Double,
        String,
        Structure,
        Null
    }
}
