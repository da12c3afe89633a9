/*
 * Holds Orleans-serializable data: an entry point id, mutable lists of operators and pipes
 * starting empty, optional string metadata settable only within its assembly, and an optional
 * last-execution time.
 */
using System;
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public sealed partial class PipelineTopology : Entity
    {
        /// <summary>
        /// Each newly constructed instance gets a fresh Guid, so this stays non-null unless null is
        /// assigned.
        /// </summary>
        [Id(0)]
        public Guid? TagId { get; set; } = Guid.NewGuid();

        [Id(1)]
        public Guid EntryPointId { get; set; }

        [Id(2)]
        public IList<Operator> Operators { get; init; } = new List<Operator>();

        [Id(3)]
        public IList<Pipe> Pipes { get; init; } = new List<Pipe>();

        [Id(4)]
        public IDictionary<string, string>? Metadata { get; internal set; }

        [Id(5)]
        public DateTime? DateLastExecuted { get; set; }
    }
}
