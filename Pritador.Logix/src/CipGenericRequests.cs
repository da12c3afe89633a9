/*
 * Request records that the Logix service handlers fill in from a parsed CIP message and pass to
 * the application's LogixServiceHandler.
 */
using System;
using System.Net;

namespace Pritador.Logix;

public ref struct CipDataTableWrite
{
    public EndPoint SourceEndpoint;

    public string Name;

    public Pritador.Cip.CipDataType DataType;
    /// <summary>
    /// Byte offset into the tag's data; the non-fragmented write handler always sets 0.
    /// </summary>
    public int Offset;
    public int Elements;

    public bool IsAtomic;
    /// <summary>
    /// True only when built by the fragmented write service.
    /// </summary>
    public bool IsFragmented;

    public ReadOnlySpan<byte> Data;
}

public ref struct CipGenericRequest
{
    public EndPoint SourceEndpoint;

    public ushort Service;

    public ushort InstanceId;
    public byte ClassId;
    public byte AttributeId;

    public ReadOnlySpan<byte> Data;
}
