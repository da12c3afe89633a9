/*
 * Orleans-serializable request naming the table whose columns are fetched; the parameterless
 * constructor leaves QualifiedName for the serializer to fill.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public class FetchTableColumnOptions
{
	[Id(0)]
	public DbIdentifier QualifiedName { get; set; } = null!;
	
	public FetchTableColumnOptions()
	{
		
	}

	public FetchTableColumnOptions(DbIdentifier qualifiedName)
	{
		this.QualifiedName = qualifiedName;
	}
}
