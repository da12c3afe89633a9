namespace Pritador.Cip;

/// <summary>
/// Marks a span field whose length in bytes is the value of another field times a multiplier
/// (e.g. a path size counted in 16-bit words).
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class CipFieldRefAttribute : Attribute
{
    public CipFieldRefAttribute(string field, int multiplier)
    {
    }
}
