/*
 * Camel-case key names for ApiException metadata entries, covering a resource's name, id, version
 * and timestamps plus a hint. Being internal, they are usable only within this assembly.
 */
namespace Pritador.Fusion.Infrastructure;

internal class ApiKnownMetadata
{
    public static readonly string ResourceName          = "resourceName"            ;
    public static readonly string ResourceId            = "resourceId"              ;
    public static readonly string ResourceVersion       = "resourceVersion"         ;
    public static readonly string ResourceDateCreated   = "resourceDateCreated"     ;
    public static readonly string ResourceLastModified  = "resourceLastModified"    ; 

    public static readonly string Hint                  = "hint"                    ;
}
