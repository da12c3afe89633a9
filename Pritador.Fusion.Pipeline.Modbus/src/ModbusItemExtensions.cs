namespace Pritador.Fusion.Pipeline.Modbus;

public static class ModbusItemExtensions
{
    /// <summary>
    /// We use name as the key for reading/writing modbus items when ResolutionStrategy is set to 'byName'.
    /// Modbus spec doesn't include names - only addresses, so we allow for name to be address, which in Modbus spec is a number.
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    public static string GetTagName(this ModbusItem item)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));
        // An empty or null Name falls back to Address, so the alias key is never empty unless
        // Address is.
        return item.Name == null || (item.Name != null && item.Name.Length == 0) ? item.Address : item.Name;
    }
}
