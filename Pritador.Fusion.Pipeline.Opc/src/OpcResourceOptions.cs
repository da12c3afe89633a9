namespace Pritador.Fusion.Pipeline.Opc;

/// <summary>
/// The configuration of an "opc/ua/client" resource, bound from its flat settings ("server",
/// "port", "tags:0:id", …): the server endpoint, how to sign in, and the tags it offers.
/// </summary>
public partial class OpcResourceOptions
{
    /// <summary>
    /// The client application name the session is opened under.
    /// </summary>
    public string AppName { get; set; }

    /// <summary>
    /// Host name or address of the OPC UA server.
    /// </summary>
    public string Server { get; set; }

    /// <summary>
    /// The server's port; 0 means the OPC UA default, 4840.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// The endpoint path on the server, e.g. "/UA/Server"; may be empty.
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// "Anonymous" (or empty) signs in anonymously; any other kind signs in with the user name
    /// CredentialId and the password Credential.
    /// </summary>
    public string AuthType { get; set; }

    public string CredentialId { get; set; }

    public string Credential { get; set; }

    /// <summary>
    /// When true, server certificates are accepted without checking.
    /// </summary>
    public bool AcceptAllCertificates { get; set; }

    /// <summary>
    /// The requested session lifetime without activity, in milliseconds.
    /// </summary>
    public int SessionTimeout { get; set; }

    /// <summary>
    /// When true, messages are signed and encrypted; otherwise the connection uses security None.
    /// </summary>
    public bool SecureConnection { get; set; }

    public List<Tag> Tags { get; set; }
}
