  /*
   * Alert states, where Open and Closed alias Unacknowledged and Acknowledged.
   */
  namespace Pritador.Fusion.Infrastructure.Domain;

public enum AlertStatus
{
    Unacknowledged,
    Acknowledged,
    Open = Unacknowledged,
    Closed = Acknowledged
}
