/*
 * The company, name and email address of a license user.
 */
namespace Pritador.Licensing;

public class LicenseUser(string company, string name, string email)
{
    public string Company => company;

    public string Name => name;

    public string Email => email;
}
