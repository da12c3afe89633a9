using System;
using System.Collections.Generic;
using Apache.Arrow.Types;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure
{
    /// <summary>
    /// Optionele instellingen voor het uitvoeren van stored procedures.
    /// Maakt het mogelijk om namen te mappen naar fysieke objecten en ontbrekende parameters aan te vullen,
    /// waardoor een circulaire afhankelijkheid met de StoredProcedureService wordt voorkomen.
    /// </summary>
    [GenerateSerializer]
    public class StoredProcedureOptions
    {
        /// <summary>
        /// Fysieke objectnaam van de stored procedure (inclusief eventueel schema).
        /// Wordt gebruikt wanneer de uitgevoerde naam afwijkt van de opgeslagen/virtuele naam.
        /// </summary>
        [Id(0)]
        public DbIdentifier? Name { get; set; }

        /// <summary>
        /// Parameters die ontbreken of extra toegevoegd moeten worden voordat de procedure wordt uitgevoerd.
        /// </summary>
        [Id(1)]
        public ICollection<ParameterValue>? Parameters { get; set; }

        /// <summary>
        /// Bepaalt of de ontkoppelde upserts voor agenda's moeten worden overgeslagen.
        /// </summary>
        [Id(2)]
        public bool Bypass { get; set; }

        /// <summary>
        /// Definieert een vereiste parameterwaarde die altijd aan de procedure wordt meegegeven.
        /// </summary>
        [GenerateSerializer]
        public class ParameterValue : ICloneable
        {
            /// <summary>
            /// Parameterless constructor keeps Name unset (null) until assigned, which the
            /// generated serializer relies on to build instances.
            /// </summary>
            public ParameterValue()
            { }

            /// <summary>
            /// Type defaults to the zero member of ArrowTypeId when not given; MaxCharacterLength
            /// and ProviderDataType stay null and must be set through the initializer.
            /// </summary>
            public ParameterValue(string name, ParameterDirection direction, object? value = null, ArrowTypeId type = default)
            {
                Name = name;
                Direction = direction;
                Value = value;
                Type = type;
            }

            /// <summary>
            /// The Id numbers fix the serialized layout; keep existing ones and give new properties
            /// fresh numbers.
            /// </summary>
            [Id(0)]
            public string Name { get; set; }

            [Id(1)]
            public ParameterDirection Direction { get; set; }

            [Id(2)]
            public object? Value { get; set; }

            [Id(3)]
            public ArrowTypeId Type { get; set; }

            [Id(4)]
            public int? MaxCharacterLength { get; set; }

            [Id(5)]
            public string? ProviderDataType { get; set; }

            /// <summary>
            /// Copies the fields one by one, so Value is shared with the original rather than
            /// duplicated; a mutable Value object stays linked between both copies.
            /// </summary>
            public object Clone()
            {
                return new ParameterValue(Name, Direction, Value, Type)
                {
                    MaxCharacterLength = MaxCharacterLength,
                    ProviderDataType = ProviderDataType
                };
            }

            /// <summary>
            /// A timestamp parameter is expected to hold Unix epoch milliseconds; 0 becomes
            /// 1970-01-01T00:00:00Z. Other types are left as they are.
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
}
