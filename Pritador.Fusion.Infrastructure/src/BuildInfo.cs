namespace Pritador.Fusion.Infrastructure;

/// <summary>
/// Names and deployment details of this build. Prerelease and commit are empty for a local build
/// (both must fit SemanticVersion's [0-9A-Za-z-.] when set).
/// </summary>
public static class BuildInfo
{
    public const string Company = "Pritador";
    public const string ProductName = "Fusion";
    public const string ProductId = "Fusion";
    public const string DeploymentType = "standalone";
    public const string DeploymentReleaseId = "local";
    public const string VersionPrerelease = "";
    public const string VcsCommitHash = "";
}
