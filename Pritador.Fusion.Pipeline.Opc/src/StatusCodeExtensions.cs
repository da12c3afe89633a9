/*
 * Turns a status code into an error message: null for good codes, fixed text for
 * BadAttributeIdInvalid, and otherwise the status's own message.
 */
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc;

public static class StatusCodeExtensions
{
    public static string GetErrorMessage(this StatusCode status)
    {
        if (status.IsGood())
        {
            return null;
        }

        if (status.Code == (uint)StatusCodes.BadAttributeIdInvalid)
        {
            return "Does not have a value attribute";
        }

        return status.Message;
    }
}
