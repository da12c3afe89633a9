namespace Pritador.Fusion.Infrastructure.Pipeline.Annotations;

/// <summary>
/// Names the kind of an operator class; operators are registered through RegisterPipelineOperator.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class PipelineOperatorAttribute : Attribute
{
    public string Kind { get; }

    public PipelineOperatorAttribute(string kind)
    {
        Kind = kind;
    }
}
