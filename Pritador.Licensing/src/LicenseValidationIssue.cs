/*
 * One problem found while validating a license, given as a message.
 */
namespace Pritador.Licensing;

public class LicenseValidationIssue(string message)
{
    public string Message => message;
}
