/*
 * Holds the key under which the OPC client resource and its handler are registered.
 */
namespace Pritador.Fusion.Pipeline.Opc;

public static class OpcConstants
{
    public static readonly string ResourceId = "opc/ua/client";
}
