using System.Globalization;

namespace Pritador.Licensing;

/// <summary>
/// A metadata value as the licence server stores it: text.
/// </summary>
public readonly struct LicenseMetadataValue(string value)
{
    public static LicenseMetadataValue Empty { get; } = new(string.Empty);

    /// <summary>
    /// Text that is not a whole number, such as an empty value, yields 0.
    /// </summary>
    public int ToInt32() =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
