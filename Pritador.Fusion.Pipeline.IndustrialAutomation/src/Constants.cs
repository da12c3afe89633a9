/*
 * Resource path constants: one for each of three PLC vendors and one for CIP unsolicited messages.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public static class Constants
{
    public const string AllenBradleyResource = "plc/allenbradley";
    public const string GeneralElectricResource = "plc/generalelectric";
    public const string SiemensResource = "plc/siemens";

    public const string UnsolicitedMessageResource = "iiot/cip/unsolicited";
}
