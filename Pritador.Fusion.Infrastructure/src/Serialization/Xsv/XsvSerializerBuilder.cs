/*
 * Collects headers and options fluently and hands them to an XsvSerializer for a given stream;
 * each setter returns the builder so calls can be chained.
 */
using System.Text;

namespace Pritador.Fusion.Infrastructure.Serialization.Xsv;

public class XsvSerializerBuilder<T>
{
    private List<XsvSerializer<T>.Header> Headers { get; }
    private XsvSerializerOptions Options { get; }

    public XsvSerializerBuilder()
    {
        Headers = new List<XsvSerializer<T>.Header>();
        Options = new XsvSerializerOptions();
    }

    public XsvSerializerBuilder<T> IncludeHeader(bool value)
    {
        Options.IncludeHeader = value;
        return this;
    }

    public XsvSerializerBuilder<T> Encoding(Encoding? encoding = null)
    {
        // Calling this with no argument sets UTF-8 rather than leaving the encoding unset.
        Options.Encoding = encoding ?? System.Text.Encoding.UTF8;
        return this;
    }

    /// <summary>
    /// Both values are assigned as given, so an explicit null leaves that delimiter null and the
    /// serializer then uses its default.
    /// </summary>
    public XsvSerializerBuilder<T> Delimiters(string? fieldDelimiter = ",", string? recordDelimiter = "\r\n")
    {
        Options.RecordDelimiter = recordDelimiter;
        Options.FieldDelimiter = fieldDelimiter;
        return this;
    }

    public XsvSerializerBuilder<T> Header(string name, Func<T, string> serializerFn)
    {
        var header = new XsvSerializer<T>.Header(name, serializerFn);
        Headers.Add(header);
        return this;
    }

    public XsvSerializer<T> Build(Stream stream)
    {
        var serializer = new XsvSerializer<T>(stream, Headers, Options);
        return serializer;
    }
}
