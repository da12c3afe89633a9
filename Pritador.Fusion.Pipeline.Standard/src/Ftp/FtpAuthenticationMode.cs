namespace Pritador.Fusion.Pipeline.Standard.Ftp;

/// <summary>
/// How the FTP server checks logins: anyone (Anonymous), the program's own accounts (Internal), or
/// the users listed in the operator's options (Explicit).
/// </summary>
public enum FtpAuthenticationMode
{
    Anonymous,
    Internal,
    Explicit
}
