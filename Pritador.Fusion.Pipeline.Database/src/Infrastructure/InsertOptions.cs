/*
 * Orleans-serializable settings for an insert into DestinationTable. They say whether
 * store-and-forward is bypassed and how conflicts are resolved, and hold optional key columns and
 * a timeout that defaults to 0.
 */
using Pritador.Fusion.Pipeline.Database.Operators;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public class InsertOptions
{
	[Id(0)]
	public bool BypassStoreForward { get; set; }

	[Id(1)]
	public DbIdentifier DestinationTable { get; set; } = null!;

	/// <summary>
	/// Key values, if only direct insert is allowed.
	/// </summary>
	[Id(2)]
	public SqlInsertOperator.KeyColumn[]? KeyColumns { get; set; }

	[Id(3)]
	public ConflictResolutionMode ConflictResolutionMode { get; set; }

	[Id(4)]
	public int Timeout { get; set; } = 0;
}
