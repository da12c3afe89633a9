/*
 * Handles service 0x53 by decoding the tag name from the request path and a type, element count
 * and byte offset from the request data. The remaining bytes become the payload of a fragmented
 * CipDataTableWrite passed to the application handler.
 */
using System;
using Pritador.Cip;

namespace Pritador.Logix.Services;

public class WriteTagFragmentedServiceHandler : CipServiceHandler
{
    LogixServiceHandler _handler;

    public const ushort ServiceCode = 0x53;

    public WriteTagFragmentedServiceHandler(LogixServiceHandler handler)
    {
        _handler = handler;
    }

    public override CipMessageStatus Execute(CipRequestContext context)
    {
        var path = new CipPath(context.Request.RequestPath);
        var reader = new CipPathReader(path);

        // Stays empty when the path has no data segment; with several, the last one decoded wins.
        var tagName = String.Empty;

        CipDataSegment segment;

        // Read tag name from EPATH
        while (reader.Next())
        {
            if (CipDataSegment.TryParse(ref reader.Reader, reader.Segment, isStrict: true, out segment))
            {
                tagName = System.Text.Encoding.ASCII.GetString(segment.Data);
            }
            else
            {
                reader.Skip();
            }
        }
        
        var r = new Pritador.Cip.Serialization.CipReader(context.Request.RequestData);

        // Request data layout read in order: type (2 bytes), optionally a second type word,
        // element count (2), offset (4), then payload.
        ushort TagType = r.ReadUInt16();

        bool isAtomic = true;

        // When the first word is 0x2A0 the write is flagged non-atomic and the actual type is read
        // from the next word, so the header grows from 8 to 10 bytes before the payload.
        if (TagType == 0x2A0)
        {
            isAtomic = false;
            TagType = r.ReadUInt16();
        }

        ushort Elements = r.ReadUInt16();
        
        int Offset = r.ReadInt32();

        // Everything after the header is taken as payload, even if it is empty.
        var rem = r.ReadBytes(r.Remaining.Length);

        // Call logic program
        try
        {
            var req = new CipDataTableWrite()
            {
                SourceEndpoint = context.SourceEndpoint,
                Name = tagName,
                DataType = (CipDataType)TagType,
                IsAtomic = isAtomic,
                IsFragmented = true,
                Offset = Offset,
                Elements = Elements,
                Data = rem
            };

            return _handler.WriteTag(req);
        }
        catch (Exception ex)
        {
            return new CipMessageStatus(CipStatusCode.DeviceObjectStateConflict, CipStatus.UnableToPerform_CommandSpecificPurpose);
        }
    }
}
