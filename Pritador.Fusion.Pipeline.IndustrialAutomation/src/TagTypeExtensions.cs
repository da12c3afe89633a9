/*
 * Maps CIP tag data types from the AutomatedSolutions library onto Apache Arrow type IDs in a
 * single stateless switch. Any type not listed throws NotSupportedException.
 */
using System;
using Apache.Arrow.Types;
using AutomatedSolutions.ASCommStd.AB.Logix;
using AutomatedSolutions.ASCommStd.AB.Protocol.CIP.DataType;
using AutomatedSolutions.ASCommStd.SI.S7;
using TagType = AutomatedSolutions.ASCommStd.AB.Protocol.CIP.DataType.TagType;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public static class TagTypeExtensions
{
    /// <summary>
    /// Integer widths and signedness carry over one-to-one, and Float and Double keep their
    /// precision. Structure and Null both become Binary, so UInt8 gives ArrowTypeId.UInt8 while a
    /// Structure tag gives ArrowTypeId.Binary.
    /// </summary>
    public static ArrowTypeId ToArrowType(this TagType tagType) =>
        tagType switch
        {
            TagType.Boolean => ArrowTypeId.Boolean,
            TagType.SInt8 => ArrowTypeId.Int8,
            TagType.UInt8 => ArrowTypeId.UInt8,
            TagType.Int16 => ArrowTypeId.Int16,
            TagType.UInt16 => ArrowTypeId.UInt16,
            TagType.Int32 => ArrowTypeId.Int32,
            TagType.UInt32 => ArrowTypeId.UInt32,
            TagType.Int64 => ArrowTypeId.Int64,
            TagType.UInt64 => ArrowTypeId.UInt64,
            TagType.Float => ArrowTypeId.Float,
            TagType.Double => ArrowTypeId.Double,
            TagType.String => ArrowTypeId.String,
            TagType.Structure => ArrowTypeId.Binary,
            TagType.Null => ArrowTypeId.Binary,
            _ => throw new NotSupportedException($"Tag type {tagType} is not supported at this time.")
        };
}
