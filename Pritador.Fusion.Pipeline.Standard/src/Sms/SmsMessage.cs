/*
 * Orleans-serializable SMS payload whose field ids are Text 0, Recipients 1.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Standard.Sms;

[GenerateSerializer]
public class SmsMessage
{
  [Id(1)]
  public required Guid[] Recipients { get; set; }
  
  [Id(0)]
  public required string Text { get; set; }
}
