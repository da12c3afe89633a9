  /*
   * Four alert severities: Information, Warning, Error and Success.
   */
  namespace Pritador.Fusion.Infrastructure.Domain;

public enum AlertSeverity
{
    Information,
    Warning,
    Error,
    Success
}
