/*
 * Carries a database failure together with a DbContextErrorCode and turns it into a readable
 * message. An instance is built either around a caught exception, whose message it reuses, or from
 * plain text. GetDisplayableMessage then prefixes that detail with a phrase chosen by the code.
 * The class is marked for Orleans serialization.
 */
using System;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database;

/// <summary>
/// Represents a database failure together with the <see cref="DbContextErrorCode"/> that describes it.
/// </summary>
[GenerateSerializer]
public class DbContextException : Exception
{
    /// <summary>
    /// Orleans matches this property by its field id, so the id should stay fixed once instances
    /// have been serialized.
    /// </summary>
    [Id(0)]
    public DbContextErrorCode ErrorCode { get; }
    
    public DbContextException(DbContextErrorCode errorCode, Exception innerException) 
        : base(innerException.Message, innerException) 
    {
        ErrorCode = errorCode;
    }
    
    public DbContextException(DbContextErrorCode errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Wraps any provider exception as ProviderError, keeping the original as InnerException and
    /// reusing its message.
    /// </summary>
    public static DbContextException CreateProviderException(Exception ex)
    {
        return new(DbContextErrorCode.ProviderError, ex);
    }

    /// <summary>
    /// Returns a short message summarizing one of the defined error codes.
    /// </summary>
    /// <returns>A user-friendly error message</returns>
    public string GetDisplayableMessage()
    {
        // The inner exception's message is preferred as the detail; for example, a
        // ConnectionFailure wrapping an error "Login failed" yields "Failed to connect to
        // database: Login failed", while unlisted codes give only "Unknown error".
        var innerMessage = InnerException?.Message; 
        if (innerMessage is null)
            innerMessage = Message ?? "";
        
        return ErrorCode switch
        {
            DbContextErrorCode.ConnectionFailure =>      "Failed to connect to database: " + innerMessage,
            DbContextErrorCode.ProviderError =>          "A database-specific error has occurred: " + innerMessage,
            DbContextErrorCode.Timeout =>                "Database connection or query execution has timed out: " + innerMessage,
            DbContextErrorCode.NotFound =>               "Database object could not be found: " + innerMessage,
            DbContextErrorCode.TableNotFound =>          "Database table could not be found: " + innerMessage,
            DbContextErrorCode.SchemaNotFound =>         "Database schema (catalog) could not be found: " + innerMessage,
            DbContextErrorCode.MissingColumnMapping =>   "Database table is missing one or more columns: " + innerMessage,
            DbContextErrorCode.UnexpectedNullValues =>   "One or more columns has a null value: " + innerMessage,
            DbContextErrorCode.UnsupportedType =>        "One or more columns uses an unsupported type:" + innerMessage,
            _ => "Unknown error"
        };
    }
}
