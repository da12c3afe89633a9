/*
 * Holds a database storage size as an Orleans-serializable type nested in SystemInformation.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

public partial class SystemInformation
{

[GenerateSerializer]
public class DatabaseInfo
{
    [Id(0)] public long StorageSize { get; set; }
}
}
