namespace Pritador.Cip;

/// <summary>
/// CIP extended status codes, sent as the additional status word of a message router reply.
/// </summary>
public enum CipStatus : ushort
{
    /// <summary>The object could not carry out the purpose of the request.</summary>
    UnableToPerform_CommandSpecificPurpose = 0x0001
}
