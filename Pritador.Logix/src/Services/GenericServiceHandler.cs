/*
 * Turns an otherwise unhandled CIP request into a CipGenericRequest by picking class, instance and
 * attribute IDs out of the request path, then hands it to the application handler. The service
 * code and request data are passed through unchanged.
 */
using Pritador.Cip;

namespace Pritador.Logix.Services;

public class GenericServiceHandler : CipServiceHandler
{
    private LogixServiceHandler _handler;

    public GenericServiceHandler(LogixServiceHandler handler)
    {
        _handler = handler;
    }

    public override CipMessageStatus Execute(CipRequestContext context)
    {
        var path = new CipPath(context.Request.RequestPath);
        var reader = new CipPathReader(path);

        // IDs missing from the path stay 0, so a path with no class segment reaches the handler as
        // class 0.
        byte classId = 0;
        byte attributeId = 0;
        ushort instanceId = 0;

        CipLogicalSegment logical;

        // Path segments are read in order; a later segment of the same logical type overwrites an
        // earlier one, and segments that are not logical segments are skipped.
        while (reader.Next())
        {
            if (CipLogicalSegment.TryParse(ref reader.Reader, reader.Segment, isStrict: true, out logical))
            {
                switch (logical.LogicalType)
                {
                    case CipLogicalType.AttributeId:
                        attributeId = logical.Value.Int8;
                        break;
                    case CipLogicalType.ClassId:
                        classId = logical.Value.Int8;
                        break;
                    case CipLogicalType.InstanceId:
                        // Only the instance ID is taken as 16 bits; class and attribute use the
                        // 8-bit value.
                        instanceId = logical.Value.Int16;
                        break;
                }
            }
            else
            {
                reader.Skip();
            }
        }

        var req = new CipGenericRequest()
        {
            SourceEndpoint = context.SourceEndpoint,
            AttributeId = attributeId,
            InstanceId = instanceId,
            ClassId = classId,
            Service = context.Request.Service,
            Data = context.Request.RequestData
        };

        return _handler.Generic(req);
    }
}
