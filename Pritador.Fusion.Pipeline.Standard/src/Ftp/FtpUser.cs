/*
 * Represents an FTP account as a claims principal whose identity uses the user name for both its
 * name and role claims. It also exposes the plain name and password.
 */
using System.Security.Claims;

namespace Pritador.Fusion.Pipeline.Standard.Ftp;

public class FtpUser : ClaimsPrincipal
{
	public string Name { get; }
	public string Password { get; }

	public FtpUser(string authType, string name, string? password)
		: base(CreateIdentity(authType, name))
	{
		Name = name;
		Password = password;
	}

	private static ClaimsIdentity CreateIdentity(string authType, string name)
	{
		Claim nameClaim = new Claim(ClaimTypes.Name, name);
		Claim roleClaim = new Claim(ClaimTypes.Role, name);
		return new ClaimsIdentity(new[] { nameClaim, roleClaim }, authType);
	}
}
