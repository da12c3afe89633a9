namespace Pritador.StoreForward;

public enum StoreForwardAction
{
    /// <summary>
    /// Zero maps to Error, so an uninitialized value reads as Error.
    /// </summary>
    Error = 0,
    Store = 1,
    Forward = 2,
    Drop = 3,
    Quarantine = 4,
    Bypass = 5,
    /// <summary>
    /// Sent straight on, without the caches.
    /// </summary>
    OK = 6,
}
