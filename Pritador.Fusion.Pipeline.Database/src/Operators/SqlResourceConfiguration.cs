namespace Pritador.Fusion.Pipeline.Database.Operators;

/// <summary>
/// Holds settings for a SQL resource, including the stored queries that the query operator looks up
/// by Id.
/// </summary>
public class SqlResourceConfiguration
{
    /// <summary>
    /// Gets or sets the connection string for the database
    /// </summary>
    public string ConnectionString { get; set; } = null!;

    /// <summary>
    /// Gets or sets the default number of seconds to wait for a database operation to complete
    /// </summary>
    public int Timeout { get; set; }

    /// <summary>
    /// Gets or sets stored queries that can be executed by the query operator
    /// </summary>
    public IEnumerable<StoredQuery> Queries { get; set; } = [];
}
