/*
 * Enumerates the two Modicon address numbering schemes: five digits and six digits.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public enum AddressingMode
{
    Modicon5Digit,
    Modicon6Digit,
}
