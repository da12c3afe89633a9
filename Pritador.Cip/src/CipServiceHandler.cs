namespace Pritador.Cip;

/// <summary>
/// Executes one CIP service for a <see cref="CipServiceHost"/>.
/// </summary>
public abstract class CipServiceHandler
{
    public abstract CipMessageStatus Execute(CipRequestContext context);
}
