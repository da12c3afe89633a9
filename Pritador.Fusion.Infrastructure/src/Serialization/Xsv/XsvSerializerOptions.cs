/*
 * Holds the settings for writing delimited text, defaulting to a header row, UTF-8, CRLF between
 * records, commas between fields and a double quote as the escape sequence.
 */
using System.Text;

namespace Pritador.Fusion.Infrastructure.Serialization.Xsv;

public class XsvSerializerOptions
{
    /// <summary>
    /// A single shared instance whose properties are settable, so a change made through it reaches
    /// every user of Default.
    /// </summary>
    public static readonly XsvSerializerOptions Default = new();

    public XsvSerializerOptions()
    {
        IncludeHeader = true;
        Encoding = Encoding.UTF8;
        RecordDelimiter = "\r\n";
        FieldDelimiter = ",";
        EscapeSequence = "\"";
    }

    public bool IncludeHeader { get; set; }
    public Encoding Encoding { get; set; }
    public string RecordDelimiter { get; set; }
    public string FieldDelimiter { get; set; }
    public string EscapeSequence { get; set; }
}
