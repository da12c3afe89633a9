/*
 * Loads PLC resource options from a stored resource and checks them before use. Each failed check
 * throws a PlcException with InvalidConfiguration, which IsConnectionError counts as a connection
 * error.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcResourceOptions
{
    public PlcConnectionOptions Connection { get; set; }
    public IList<PlcTag> Tags { get; set; }
    public IList<PlcTagGroup> TagGroups { get; set; }

    /// <summary>
    /// The checks run in order: null resource, supported kind, configuration present with a
    /// Connection, then route path set; the first failure throws.
    /// </summary>
    public static PlcResourceOptions FromResource(Resource resource)
    {
        if (resource == null) throw new ArgumentNullException(nameof(resource));
        if (!IsResourceValid(resource)) throw new PlcException(PlcErrorCode.InvalidConfiguration, "Unsupported PLC resource type");

        var config = resource.Configuration.GetConfiguration<PlcResourceOptions>();

        if (config == null || config.Connection == null) throw new PlcException(PlcErrorCode.InvalidConfiguration, "Missing connection configuration");
        if (!config.Connection.IsRoutePathSet()) throw new PlcException(PlcErrorCode.InvalidConfiguration, "Route Path is invalid or missing");

        return config;
    }

    private static bool IsResourceValid(Resource resource)
    {
        // Kinds are matched exactly and case-sensitively against three values, and any other kind
        // is rejected.
        switch (resource.Kind)
        {
            case "plc/allenbradley":
            case "plc/generalelectric":
            case "plc/siemens":
                return true;
            default:
                return false;
        }
    }
}
