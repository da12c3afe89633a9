/*
 * Orleans-serializable mail message: sender and recipients must be set when the object is created,
 * while subject and body may stay null.
 */
using Orleans;

#nullable disable

namespace Pritador.Fusion.Pipeline.Standard.Smtp;

[GenerateSerializer]
public class EmailMessage
{
    [Id(0)]
    public required string Sender { get; set; }

    [Id(1)]
    public required string[] Recipients { get; set; }

    [Id(2)]
    public string Subject { get; set; }

    [Id(3)]
    public string Body { get; set; }
}
