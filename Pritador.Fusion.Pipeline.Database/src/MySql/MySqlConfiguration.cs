using Pritador.Fusion.Pipeline.Database.Operators;

namespace Pritador.Fusion.Pipeline.Database.MySql;

/// <summary>
/// Represents the resource configuration for a MySql database.
/// </summary>
public class MySqlConfiguration : SqlResourceConfiguration
{
}
