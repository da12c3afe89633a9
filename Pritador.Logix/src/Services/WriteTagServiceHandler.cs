/*
 * Handles service 0x4D, decoding a tag name from the request path and type plus element count from
 * the request data, then passing the rest as the payload of a non-fragmented CipDataTableWrite. It
 * mirrors the fragmented handler except that no offset is read.
 */
using System;
using Pritador.Cip;
using Pritador.Cip.Serialization;

namespace Pritador.Logix.Services;

public class WriteTagServiceHandler : Pritador.Cip.CipServiceHandler
{
    private LogixServiceHandler _handler;

    public const ushort ServiceCode = 0x4D;

    public WriteTagServiceHandler(LogixServiceHandler serviceHandler)
    {
        _handler = serviceHandler;
    }

    public override Cip.CipMessageStatus Execute(Cip.CipRequestContext context)
    {
        var path = new Pritador.Cip.CipPath(context.Request.RequestPath);
        var reader = new Pritador.Cip.CipPathReader(path);

        // Stays empty without a data segment in the path; the last data segment decoded wins.
        var tagName = String.Empty;

        Pritador.Cip.CipDataSegment segment;

        while (reader.Next())
        {
            if (Pritador.Cip.CipDataSegment.TryParse(ref reader.Reader, reader.Segment, isStrict: true, out segment))
            {
                tagName = System.Text.Encoding.ASCII.GetString(segment.Data);
            }
            else
            {
                reader.Skip();
            }
        }

        var r = new Pritador.Cip.Serialization.CipReader(context.Request.RequestData);

        // Layout here is type (2 bytes), optional second type word, element count (2), then
        // payload, with no offset field.
        ushort TagType = r.ReadUInt16();

        bool isAtomic = true;

        // A first word of 0x2A0 marks the write non-atomic and moves the type to the following
        // word, making the header 6 bytes instead of 4.
        if (TagType == 0x2A0)
        {
            isAtomic = false;
            TagType = r.ReadUInt16();
        }

        ushort Elements = r.ReadUInt16();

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
                IsFragmented = false,
                Offset = 0,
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
