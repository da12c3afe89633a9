/*
 * Translates the pipeline's vendor-neutral PlcTagType values into the AutomatedSolutions Logix
 * TagType and Siemens S7 DataType enums, and filters Logix tags by name during browsing. Each
 * mapping is a stateless switch, and any value it does not list throws
 * ArgumentOutOfRangeException.
 */
using System;
using AutomatedSolutions.ASBrowseStd.AB.Logix.Net;
using AutomatedSolutions.ASCommStd.AB.Logix;
using AutomatedSolutions.ASCommStd.SI.S7;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public static class AutomatedSolutionsExtensions
{
    /// <summary>
    /// Tags whose names begin with a double underscore are not browseable; for example,
    /// "__Internal" gives false and "Motor1" gives true.
    /// </summary>
    public static bool IsBrowseable(this LogixTag tag)
    {
        return !tag.Name.StartsWith("__");
    }

    public static TagType ToLogix(this PlcTagType type) =>
        type switch
        {
            PlcTagType.Auto => TagType.Auto,
            PlcTagType.Bool => TagType.Auto,

            PlcTagType.UInt8 => TagType.UInt8,
            PlcTagType.Int8 => TagType.Int8,
            PlcTagType.UInt16 => TagType.UInt16,
            PlcTagType.Int16 => TagType.Int16,
            PlcTagType.UInt32 => TagType.UInt32,
            PlcTagType.Int32 => TagType.Int32,
            PlcTagType.UInt64 => TagType.UInt64,
            PlcTagType.Int64 => TagType.Int64,

            PlcTagType.String => TagType.String,
            PlcTagType.Float => TagType.Real,
            PlcTagType.Double => TagType.LReal,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

    public static DataType ToSiemens(this PlcTagType type) =>
        type switch
        {
            PlcTagType.Auto => throw new ArgumentException($"Siemens does not support <{type}>"),
            PlcTagType.UInt64 => throw new ArgumentException($"Siemens does not support <{type}>"),
            PlcTagType.Int64 => throw new ArgumentException($"Siemens does not support <{type}>"),
            PlcTagType.Double => throw new ArgumentException($"Siemens does not support <{type}>"),

            PlcTagType.UInt8 => DataType.Byte,
            PlcTagType.Int8 => DataType.Char,
            PlcTagType.UInt16 => DataType.Word,
            PlcTagType.Bool => DataType.Int,
            PlcTagType.Int16 => DataType.Int,
            PlcTagType.UInt32 => DataType.DoubleWord,
            PlcTagType.Int32 => DataType.DoubleInt,
            PlcTagType.String => DataType.String,
            PlcTagType.Float => DataType.Real,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
}
