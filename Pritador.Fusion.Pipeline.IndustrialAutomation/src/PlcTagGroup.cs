/*
 * A named group of tag IDs with its own Guid identifier.
 */
using System;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcTagGroup
{
    public string Name { get; set; }
    public Guid Id { get; set; }
    public Guid[] TagIds { get; set; }
}
