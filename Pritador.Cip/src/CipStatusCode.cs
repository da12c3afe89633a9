namespace Pritador.Cip;

/// <summary>
/// CIP general status codes (the Status byte of a message router reply).
/// </summary>
public enum CipStatusCode : byte
{
    Success = 0x00,

    /// <summary>The service is not implemented or not defined for the object addressed.</summary>
    ServiceNotSupported = 0x08,

    /// <summary>The device's current mode/state prohibits executing the service.</summary>
    DeviceObjectStateConflict = 0x10
}
