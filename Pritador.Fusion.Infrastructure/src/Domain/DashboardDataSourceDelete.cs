/*
 * Defines a dashboard event carrying a data source name and pipeline topology id.
 */
namespace Pritador.Fusion.Infrastructure.Domain;
using System;

using Orleans;

/// <summary>
/// Orleans generates the serializer for this record's members.
/// </summary>
[GenerateSerializer]
public record DashboardDataSourceDelete(string Name, Guid PipelineTopologyId)
    : DashboardEvent;
