namespace Pritador.Fusion.Infrastructure;

public static class Constants
{
    /// <summary>
    /// Orleans service id of the cluster; the single-cluster provider name of a standalone node.
    /// </summary>
    public const string ServiceId = "fusion";
    public const string SingleClusterProvider = "single";

    /// <summary>
    /// RequestContext key carrying the PipelineContextId of the operator making a call.
    /// </summary>
    public const string PipelineRequestContext = "pipeline-context";

    /// <summary>
    /// Broadcast stream namespaces.
    /// </summary>
    public const string AlertNamespace = "alerts";
    public const string PipelineEventNamespace = "pipeline-events";
    public const string PipelineDebugNamespace = "pipeline-debug";
    public const string LicenseNamespace = "license";
    public const string DashboardNamespace = "dashboards";
}
