/*
 * Holds a collection of alerts, serialized as field zero.
 */
namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]

public class AlertIndex
{
    [Id(0)]
    public ICollection<Alert> Alerts { get; set; }
}
