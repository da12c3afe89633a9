/*
 * Turns unsolicited CIP requests from PLCs into UnsolicitedMessage records and hands each one to
 * every registered subscriber. Subscribe stores a Subscription with its own unbounded channel, and
 * Unsubscribe removes it and completes that channel. WriteTag decodes atomic tag data through
 * Decode and Read into a typed array, while structure data and generic requests are kept as raw
 * bytes. Both handlers then call Publish and answer Success.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading.Channels;
using Apache.Arrow.Types;
using Pritador.Cip;
using Pritador.Logix;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

/// <summary>
/// The Logix services' application handler for the listener resource: each Write Tag or generic
/// request a PLC sends becomes an <see cref="UnsolicitedMessage"/> handed to every subscription.
/// </summary>
public sealed class LogixUnsolicitedMessageListener : LogixServiceHandler
{
    /// <summary>
    /// Keyed by SubscriptionId; the concurrent map lets Subscribe, Unsubscribe and Publish add,
    /// remove and enumerate without a lock of their own.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Subscription> _subscriptions = new();

    /// <summary>
    /// One subscriber's queue of messages, read through Messages.Reader.
    /// </summary>
    public sealed class Subscription
    {
        public Guid SubscriptionId { get; } = Guid.NewGuid();

        /// <summary>
        /// Unbounded, so TryWrite in Publish is never refused for lack of room; unread messages
        /// stay queued in memory.
        /// </summary>
        public Channel<UnsolicitedMessage> Messages { get; } = Channel.CreateUnbounded<UnsolicitedMessage>();
    }

    public Subscription Subscribe()
    {
        var subscription = new Subscription();
        _subscriptions[subscription.SubscriptionId] = subscription;
        return subscription;
    }

    public void Unsubscribe(Guid subscriptionId)
    {
        // An unknown or already removed id does nothing.
        if (_subscriptions.TryRemove(subscriptionId, out var subscription))
        {
            // Completing the writer lets a reader finish once it has drained the messages already
            // queued.
            subscription.Messages.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Atomic data is decoded little-endian into an array of the tag's type (BOOL as bytes);
    /// structure data is kept as raw bytes. Data that does not hold its elements, or an unknown
    /// type, throws, which the Write Tag service answers with an error status.
    /// </summary>
    public override CipMessageStatus WriteTag(CipDataTableWrite request)
    {
        // A fragment passes -1, so Decode takes every whole value in the fragment instead of the
        // declared element count.
        var (dataType, values) = request.IsAtomic
            ? Decode(request.DataType, request.IsFragmented ? -1 : request.Elements, request.Data)
            : (ArrowTypeId.Binary, request.Data.ToArray());

        // When the source is not an IPEndPoint, the message gets an empty SenderIp and port 0.
        // MapToIPv4 turns an IPv4-mapped IPv6 address into its dotted IPv4 form.
        var sender = request.SourceEndpoint as IPEndPoint;
        Publish(new UnsolicitedMessage
        {
            Kind = UnsolicitedMessageKind.DataTableWrite,
            SenderIp = sender?.Address.MapToIPv4().ToString() ?? string.Empty,
            SenderPort = sender?.Port ?? 0,
            TagName = request.Name,
            Elements = request.Elements,
            Timestamp = DateTime.UtcNow,
            Values = values,
            DataType = dataType
        });

        return CipMessageStatus.Success;
    }

    public override CipMessageStatus Generic(CipGenericRequest request)
    {
        var sender = request.SourceEndpoint as IPEndPoint;
        Publish(new UnsolicitedMessage
        {
            Kind = UnsolicitedMessageKind.Generic,
            SenderIp = sender?.Address.MapToIPv4().ToString() ?? string.Empty,
            SenderPort = sender?.Port ?? 0,
            Timestamp = DateTime.UtcNow,
            Service = request.Service,
            ClassId = request.ClassId,
            InstanceId = request.InstanceId,
            AttributeId = request.AttributeId,
            Values = request.Data.ToArray(),
            DataType = ArrowTypeId.Binary
        });

        return CipMessageStatus.Success;
    }

    private void Publish(UnsolicitedMessage message)
    {
        foreach (var subscription in _subscriptions.Values)
        {
            // The result is ignored; a channel already completed by Unsubscribe just refuses the
            // write.
            subscription.Messages.Writer.TryWrite(message);
        }
    }

    /// <summary>
    /// Decodes elements values (every whole value in data when elements is negative, as for a
    /// fragment).
    /// </summary>
    private static (ArrowTypeId, object) Decode(CipDataType type, int elements, ReadOnlySpan<byte> data)
    {
        if (type == CipDataType.String)
        {
            var strings = new List<string>();
            // Each string is a little-endian UInt16 length followed by that many ASCII bytes; for
            // example 03 00 61 62 63 gives "abc" and moves data on by 5 bytes. A length that runs
            // past the end of data makes Slice throw.
            while (elements < 0 ? data.Length >= 2 : strings.Count < elements)
            {
                var length = BinaryPrimitives.ReadUInt16LittleEndian(data);
                strings.Add(Encoding.ASCII.GetString(data.Slice(2, length)));
                data = data[(2 + length)..];
            }

            return (ArrowTypeId.String, strings.ToArray());
        }

        var size = type switch
        {
            CipDataType.Bool or CipDataType.SInt or CipDataType.USInt or CipDataType.Byte => 1,
            CipDataType.Int or CipDataType.UInt or CipDataType.Word => 2,
            CipDataType.DInt or CipDataType.UDInt or CipDataType.DWord or CipDataType.Real => 4,
            CipDataType.LInt or CipDataType.ULInt or CipDataType.LWord or CipDataType.LReal => 8,
            _ => throw new NotSupportedException($"CIP data type <0x{(ushort)type:X}> is not supported")
        };

        // For example, DInt data of 10 bytes with elements -1 gives count 2, and the trim below
        // drops the last 2 bytes; the same 10 bytes with elements 3 throws.
        var count = elements < 0 ? data.Length / size : elements;
        if (data.Length < count * size)
        {
            throw new InvalidDataException($"{data.Length} byte(s) of data do not hold {count} element(s) of {type}");
        }

        data = data[..(count * size)];
        // BOOL, USINT and BYTE keep one byte per element as a copy. The size switch has already
        // thrown for every unlisted type, so only LReal reaches the Double branch.
        return type switch
        {
            CipDataType.SInt => (ArrowTypeId.Int8, Read(data, 1, d => (sbyte)d[0])),
            CipDataType.Bool or CipDataType.USInt or CipDataType.Byte => (ArrowTypeId.UInt8, data.ToArray()),
            CipDataType.Int => (ArrowTypeId.Int16, Read(data, 2, BinaryPrimitives.ReadInt16LittleEndian)),
            CipDataType.UInt or CipDataType.Word => (ArrowTypeId.UInt16, Read(data, 2, BinaryPrimitives.ReadUInt16LittleEndian)),
            CipDataType.DInt => (ArrowTypeId.Int32, Read(data, 4, BinaryPrimitives.ReadInt32LittleEndian)),
            CipDataType.UDInt or CipDataType.DWord => (ArrowTypeId.UInt32, Read(data, 4, BinaryPrimitives.ReadUInt32LittleEndian)),
            CipDataType.Real => (ArrowTypeId.Float, Read(data, 4, BinaryPrimitives.ReadSingleLittleEndian)),
            CipDataType.LInt => (ArrowTypeId.Int64, Read(data, 8, BinaryPrimitives.ReadInt64LittleEndian)),
            CipDataType.ULInt or CipDataType.LWord => (ArrowTypeId.UInt64, Read(data, 8, BinaryPrimitives.ReadUInt64LittleEndian)),
            _ => (ArrowTypeId.Double, Read(data, 8, BinaryPrimitives.ReadDoubleLittleEndian))
        };
    }

    private delegate T SpanReader<T>(ReadOnlySpan<byte> data);

    private static T[] Read<T>(ReadOnlySpan<byte> data, int size, SpanReader<T> read)
    {
        // After the trim, data.Length is exactly count times size, so this division leaves no
        // remainder.
        var values = new T[data.Length / size];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = read(data.Slice(i * size, size));
        }

        return values;
    }
}
