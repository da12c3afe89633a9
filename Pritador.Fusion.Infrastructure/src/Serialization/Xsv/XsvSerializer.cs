/*
 * Writes records of T to a stream as delimited text, with one field per header in header order;
 * each header's function turns a record into that field's text. WriteAsync can be called
 * repeatedly on one instance: the header line is written at most once, ahead of the first non-null
 * batch, and each call flushes. Field text passes through Encode, which blanks whitespace-only
 * values and quotes values that would break the delimiting.
 */
using System.Text;

namespace Pritador.Fusion.Infrastructure.Serialization.Xsv;

public class XsvSerializer<T>
{
    public class Header
    {
        public string Name { get; }
        public Func<T, string> Serializer { get; }

        public Header(string name, Func<T, string> serializer)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }
    }

    private StreamWriter StreamWriter { get; }
    private XsvSerializerOptions SerializerOptions { get; }
    private IReadOnlyList<Header> Headers { get; }
    /// <summary>
    /// Set once the header line is out, so later WriteAsync calls on this instance don't repeat it.
    /// </summary>
    private bool HeadersWritten { get; set; }


    public XsvSerializer(
        Stream stream,
        IEnumerable<Header> headers,
        XsvSerializerOptions serializerOptions)
    {
        SerializerOptions = serializerOptions ?? new XsvSerializerOptions();

        // Copied into an array, so the column order is fixed when the serializer is constructed.
        Headers = headers.ToArray();
        HeadersWritten = false;
        StreamWriter = new StreamWriter(stream, SerializerOptions.Encoding ?? Encoding.UTF8);
    }


    public async Task WriteAsync(IEnumerable<T>? records, CancellationToken cancellationToken)
    {
        if(records is null)
        {
            return;
        }

        // Null delimiters in the options fall back to the defaults on every call.
        var recordDelimiter = SerializerOptions.RecordDelimiter ?? XsvSerializerOptions.Default.RecordDelimiter;
        var fieldDelimiter = SerializerOptions.FieldDelimiter ?? XsvSerializerOptions.Default.FieldDelimiter;

        if(SerializerOptions.IncludeHeader && !HeadersWritten)
        {
            var names = Headers.Select(x => x.Name);
            var head = string.Join(fieldDelimiter, names);

            await StreamWriter.WriteAsync(head);
            await StreamWriter.WriteAsync(recordDelimiter);
            HeadersWritten = true;
        }

        foreach(var record in records)
        {
            for(var i = 0; i < Headers.Count; i++)
            {
                var header = Headers[i];
                var value = Encode(header.Serializer(record));

                await StreamWriter.WriteAsync(value);

                // Delimiters go only between fields, so a record with three headers gets two of
                // them.
                if(i < Headers.Count - 1)
                {
                    await StreamWriter.WriteAsync(fieldDelimiter);
                }
            }

            await StreamWriter.WriteAsync(recordDelimiter);
        }

        await StreamWriter.FlushAsync();
    }

    private string Encode(string value)
    {
        // Null, empty and whitespace-only values all become an empty field, so a value of three
        // spaces is written as nothing.
        if(string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var escapeSequence = SerializerOptions.EscapeSequence;
        var builder = new StringBuilder(value.Length);
        // The value is wrapped in the escape sequence when it contains that sequence, the field
        // delimiter or a line break; each double quote is preceded by the sequence.
        var fieldDelimiter = SerializerOptions.FieldDelimiter ?? XsvSerializerOptions.Default.FieldDelimiter;
        var escape = value.IndexOf(escapeSequence) >= 0
            || value.IndexOf(fieldDelimiter) >= 0
            || value.IndexOf('\n') >= 0
            || value.IndexOf('\r') >= 0;

        if(escape)
        {
            builder.Append(escapeSequence);
        }

        for(var i = 0; i < value.Length; i++)
        {
            var current = value[i];
            // With a double-quote escape sequence and a comma delimiter, a,"b becomes "a,""b":
            // wrapped because of the comma, with the inner quote doubled.
            if(current == '"')
            {
                builder.Append(escapeSequence).Append(current);
            }
            else
            {
                builder.Append(current);
            }
        }

        if(escape)
        {
            builder.Append(escapeSequence);
        }

        return builder.ToString();
    }
}
