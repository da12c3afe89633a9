/*
 * Describes a stored procedure call through its name, parameters and a Bypass flag, serialized by
 * generated code with numbered field ids. Each parameter carries a name, direction, value, Arrow
 * type, optional length and a provider type name that only this assembly can set.
 */
using Apache.Arrow.Types;
using Pritador.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public class StoredProcedureOptions
{
    [Id(0)]
    public DbIdentifier Name { get; set; }
    [Id(1)]
    public ICollection<ParameterValue> Parameters { get; set; } = default!;
    [Id(2)]
    public bool Bypass { get; set; }

    [GenerateSerializer]
    public class ParameterValue
    {
        [Id(0)]
        public string Name { get; set; } = default!;
        [Id(1)]
        public ParameterDirection Direction { get; set; }
        [Id(2)]
        public object? Value { get; set; }

        [Id(3)]
        public ArrowTypeId Type { get; set; }

        [Id(4)]
        public int? MaxCharacterLength { get; set; }
        [Id(5)]
        public string? ProviderDataType { get; internal set; }


        /// <summary>
        /// Converts a Timestamp value from Unix milliseconds to a DateTimeOffset, so 1000 becomes
        /// one second after the epoch in UTC, and null becomes the epoch itself. Call it only once:
        /// a second call would pass a DateTimeOffset to Convert.ToInt64, which throws.
        /// </summary>
        public void Normalize()
        {
            switch (Type)
            {
                case ArrowTypeId.Timestamp:
                    Value = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(Value));
                    break;
            }
        }

    }
}
