/*
 * Orleans-serializable pipeline exception whose displayable message is simply the exception
 * message.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Pipeline;

[GenerateSerializer]
public class PipelineException : Exception
{
    public PipelineException(string message) : base(message) { }

    public string GetDisplayableMessage()
    {
        return Message;
    }
}
