/*
 * String constants for four schema kinds plus create and replace. As consts, their values are
 * compiled into callers.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Schema;

public static class SchemaTypes
{
    public const string Resource = "resource";
    public const string Pipeline = "pipeline";
    public const string Dashboard = "dashboard";
    public const string PipelineJob = "pipelinejob";
    public const string Create = "create";
    public const string Replace = "replace";
}
