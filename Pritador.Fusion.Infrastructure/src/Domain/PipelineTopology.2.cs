/*
 * Defines a graph of operators connected by pipes, with an optional entry point and string
 * metadata, serialized by Orleans. Code builds topologies through the nested Builder. The Builder
 * collects operators and pipes from Operator.Builder and Pipe.Builder delegates, from finished
 * objects, or from another topology copied with fresh ids, and Build hands them to the private
 * constructor. That constructor checks the id, the entry point and the ends of every pipe against
 * the operator list. It then takes snapshots of the collections, so changing the builder
 * afterwards does not touch a topology it has already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class PipelineTopology : Entity
    {
        private PipelineTopology(Guid id, Guid? tagId, Guid entryPointId, IEnumerable<Operator> operators, IEnumerable<Pipe> pipes, IDictionary<string, string> metadata)
        {
            // Both inputs are read once, so the checks below and the stored properties see the
            // same snapshot; as arrays, Operators and Pipes are fixed-size, so Add or Remove on
            // them throws NotSupportedException.
            var ops = operators.ToArray();
            var ps = pipes.ToArray();

            // operators parameter may legitimately be an empty array.

            if (id == Guid.Empty)
            {
                throw new ArgumentException("Id is required.", nameof(id));
            }

            // An empty entry point is accepted, even when there are no operators; a non-empty one
            // must match some operator's id, otherwise ArgumentException is thrown.
            if (entryPointId != Guid.Empty && ops.All(op => op.Id != entryPointId))
            {
                throw new ArgumentException($"A non-empty entry point must refer to an operator in the topology.", nameof(entryPointId));
            }

            // ensure that all pipes do not create an obvious cycle.
            // also ensure that pipes meet the minimum requirements and refer to existing operators.

            foreach (var x in ps)
            {
                // This is a per-pipe test that rejects a pipe whose source and sink are the same
                // operator; a pipe with both ends empty also lands here first, since the two
                // compare equal.
                if (x.SourceId == x.SinkId)
                {
                    throw new ArgumentException($"Pipe {x.SourceId} -> {x.SinkId} creates a cycle. Cycles are not permitted.", nameof(pipes));
                }

                // Pipe's setters are public, so ends emptied after a Pipe was built are caught
                // here even though its constructor rejects empty ends.
                if (x.SourceId == Guid.Empty || x.SinkId == Guid.Empty)
                {
                    throw new ArgumentException($"Pipe <{x.Id}> is not a valid connection.", nameof(pipes));
                }

                // Each pipe scans the operator array twice, so validation costs roughly pipes
                // times operators comparisons.
                var hasSource = ops.Any(op => op.Id == x.SourceId);
                var hasSink = ops.Any(op => op.Id == x.SinkId);
                if (!hasSource || !hasSink)
                {
                    throw new ArgumentException($"Pipe <{x.Id}> refers to operators that do not exist in the topology.", nameof(pipes));
                }
            }

            Id = id;
            TagId = tagId;
            EntryPointId = entryPointId;
            Operators = ops;
            Pipes = ps;
            // Metadata is copied into a new dictionary, so later changes to the builder's
            // dictionary are not seen; a null argument leaves Metadata null.
            Metadata = metadata?.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Returns the stored value, or null when the key is absent.
        /// </summary>
        public string FindMetadataValue(string key) => Metadata.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// The topology's name, kept in its "name" metadata.
        /// </summary>
        public string? Name => FindMetadataValue("name");

        [GenerateSerializer]
        public class Operator
        {
            /// <summary>
            /// Rejects an empty id, and a null, empty or whitespace kind, with ArgumentException;
            /// configuration and metadata are copied into new dictionaries, and a null one stays
            /// null.
            /// </summary>
            private Operator(Guid id, string kind, IDictionary<string, string> config, IDictionary<string, string> metadata)
            {
                if (id == Guid.Empty)
                {
                    throw new ArgumentException("Id is required.", nameof(id));
                }

                if (string.IsNullOrWhiteSpace(kind))
                {
                    throw new ArgumentException("Kind is required and must not be empty.", nameof(kind));
                }

                Id = id;
                Kind = kind;
                Configuration = config?.ToDictionary(kv => kv.Key, kv => kv.Value);
                Metadata = metadata?.ToDictionary(kv => kv.Key, kv => kv.Value);
            }

            [Id(0)] public Guid Id { get; set; }
            [Id(1)] public string Kind { get; }
            [Id(2)] public IDictionary<string, string> Configuration { get; }
            [Id(3)] public IDictionary<string, string> Metadata { get; }

            /// <summary>
            /// Starts with a new random id and an empty kind, so Build throws unless Kind is given
            /// a non-blank value; Kind(null) is stored as empty and fails the same way.
            /// </summary>
            public class Builder
            {
                private Guid _id;
                private string _kind;
                private readonly Dictionary<string, string> _config;
                private readonly Dictionary<string, string> _metadata;

                public Builder()
                {
                    _id = Guid.NewGuid(); // arbitrary unique id for this operator that may be remapped to e.g., PipelineTopology.Pipe.
                    _kind = string.Empty;
                    _config = new Dictionary<string, string>();
                    _metadata = new Dictionary<string, string>();
                }

                public Operator.Builder Id(Guid value)
                {
                    _id = value;
                    return this;
                }

                public Operator.Builder Kind(string value)
                {
                    _kind = value ?? string.Empty;
                    return this;
                }

                /// <summary>
                /// The keyed Configure and Metadata calls go through AddOrReplace, and the
                /// dictionary overloads go through AddOrReplaceAll; the Operator constructor copies
                /// the collected dictionaries, so one builder can build several operators.
                /// </summary>
                public Operator.Builder Configure<T>(string key, T value = default)
                {
                    _config.AddOrReplace(key, value);
                    return this;
                }

                public Operator.Builder Configuration(IDictionary<string, string> value)
                {
                    _config.AddOrReplaceAll(value);
                    return this;
                }

                public Operator.Builder Metadata<T>(string key, T value = default)
                {
                    _metadata.AddOrReplace(key, value);
                    return this;
                }

                public Operator.Builder Metadata(IDictionary<string, string> value)
                {
                    _metadata.AddOrReplaceAll(value);
                    return this;
                }

                public Operator Build()
                {
                    return new Operator(_id, _kind, _config, _metadata);
                }
            }
        }

        [GenerateSerializer]
        public class Pipe
        {
            /// <summary>
            /// Requires a non-empty id, source and sink, and each failure throws its own
            /// ArgumentException; whether source and sink differ and name real operators is checked
            /// by the topology constructor, not here.
            /// </summary>
            private Pipe(Guid id, Guid sourceId, Guid sinkId, int selector)
            {
                if (id == Guid.Empty)
                {
                    throw new ArgumentException("Id is required.", nameof(id));
                }

                if (sourceId == Guid.Empty)
                {
                    throw new ArgumentException("Source is required.", nameof(sourceId));
                }

                if (sinkId == Guid.Empty)
                {
                    throw new ArgumentException("Sink is required.", nameof(sinkId));
                }

                Id = id;
                SourceId = sourceId;
                SinkId = sinkId;
                Selector = selector; // -1 means no selector, which topology will direct any record batch to the first matching pipe; 0 or higher targets a specific pipe for the source and sink pair.
            }

            [Id(0)] public Guid Id { get; set; }
            [Id(1)] public Guid SourceId { get; set; }
            [Id(2)] public Guid SinkId { get; set; }
            [Id(3)] public int Selector { get; set; }

            public class Builder
            {
                private Guid _id;
                private Guid _source;
                private Guid _sink;
                private int _selector;

                public Builder()
                {
                    _id = Guid.NewGuid(); // arbitrary unique id for this pipe that will be ignored if from an existing topology. 
                    _source = Guid.Empty; // explicitly invalid (global operator is not valid for pipe sources).
                    _sink = Guid.Empty; // explicitly invalid (global operator is not valid for pipe sinks).
                    _selector = -1;
                }

                public Pipe.Builder Id(Guid value)
                {
                    _id = value;
                    return this;
                }

                public Pipe.Builder Source(Guid value)
                {
                    _source = value;
                    return this;
                }

                public Pipe.Builder Sink(Guid value)
                {
                    _sink = value;
                    return this;
                }

                /// <summary>
                /// Calling Selector() with no argument resets the selector to -1.
                /// </summary>
                public Pipe.Builder Selector(int value = -1)
                {
                    _selector = value;
                    return this;
                }

                /// <summary>
                /// Because source and sink start as Guid.Empty, Build throws unless both Source and
                /// Sink were set; for example Source(a) alone fails with "Sink is required."
                /// </summary>
                public Pipe Build()
                {
                    return new Pipe(_id, _source, _sink, _selector);
                }
            }
        }

        /// <summary>
        /// Collects the parts of a topology, and every setter returns the builder for chaining.
        /// Build can be called more than once because the constructor copies the collections. Each
        /// Build validates again and may throw ArgumentException, and repeated builds share one id
        /// unless Id or Reset changes it.
        /// </summary>
        public class Builder
        {
            private Guid _id;
            private Guid? _tagId;
            private Guid _entry;
            private DateTime _created;
            private DateTime _lastModified;
            private DateTime? _lastExecuted;
            private readonly List<Operator> _operators;
            private readonly List<Pipe> _pipes;
            private readonly Dictionary<string, string> _metadata;

            public Builder()
            {
                // The collections must exist before Reset runs, because Reset clears them rather
                // than creating them.
                _operators = new();
                _pipes = new();
                _metadata = new();
                this.Reset(); // sets defaults
            }

            /// <summary>
            /// Returns id, tag, entry point, operators, pipes and metadata to their starting state,
            /// with a fresh random id.
            /// </summary>
            public Builder Reset()
            {
                _id = Guid.NewGuid();
                _tagId = null;
                _entry = Guid.Empty; // Guid.Empty refers to an invalid id and thus by definition represents any global operator when used as a source or sink id in a pipe operator.
                _operators.Clear();
                _pipes.Clear();
                _metadata.Clear();
                return this;
            }

            public Builder Id(Guid value)
            {
                _id = value;
                return this;
            }

            public Builder TagId(Guid? value)
            {
                _tagId = value;
                return this;
            }

            public Builder EntryPoint(Guid value)
            {
                _entry = value;
                return this;
            }

            public Builder DateCreated(DateTime value)
            {
                _created = value;
                return this;
            }

            public Builder DateLastModified(DateTime value)
            {
                _lastModified = value;
                return this;
            }

            public Builder DateLastExecuted(DateTime? value)
            {
                _lastExecuted = value;
                return this;
            }

            /// <summary>
            /// WithOperators and WithPipes append rather than replace, so calling them after
            /// CopyFrom or after other adds accumulates entries.
            /// </summary>
            public Builder WithOperators(IEnumerable<Operator> operators)
            {
                _operators.AddRange(operators);
                return this;
            }

            public Builder WithPipes(IEnumerable<Pipe> pipes) 
            { 
                _pipes.AddRange(pipes); 
                return this;
            }

            /// <summary>
            /// A null delegate adds nothing. The pipe is built, and so checked, right here, so a
            /// missing source or sink throws from WithPipe rather than from Build; whether its ends
            /// name real operators is checked only at Build.
            /// </summary>
            public Builder WithPipe(Action<Pipe.Builder> pipeBuilder)
            {
                if (pipeBuilder is null) return this;
                var builder = new Pipe.Builder();
                pipeBuilder(builder);
                var pipe = builder.Build();
                _pipes.Add(pipe);
                return this;
            }

            /// <summary>
            /// Follows the same pattern as WithPipe, so a blank kind throws here at once.
            /// </summary>
            public Builder WithOperator(Action<Operator.Builder> operatorBuilder)
            {
                if (operatorBuilder is null) return this;
                var builder = new Operator.Builder();
                operatorBuilder(builder);
                var op = builder.Build();
                _operators.Add(op);
                return this;
            }

            public Builder Metadata<T>(string key, T value = default)
            {
                _metadata.AddOrReplace(key, value);
                return this;
            }

            public Builder Metadata(IDictionary<string, string> values)
            {
                _metadata.AddOrReplaceAll(values);
                return this;
            }

            /// <summary>
            /// Adds a pipe with a new id and selector -1; both ids must be non-empty or Pipe
            /// throws, and both must name operators by the time Build runs.
            /// </summary>
            public Builder Connect(Guid source, Guid sink) // a convenient way to connect two operators to create a basic pipeline.
            {
                var builder = new Pipe.Builder();
                var pipe = builder.Source(source).Sink(sink).Build();
                _pipes.Add(pipe);
                return this;
            }

            /// <summary>
            /// Old ids map to new ones through ids, so pipe ends and the entry point follow their
            /// operators. For example, operators A and B with a pipe A to B and entry A become A'
            /// and B', with a new pipe A' to B' and entry A'. The lookups need every pipe end, and
            /// a non-empty entry point, to name an operator of the source topology, as the
            /// constructor checks; otherwise they throw KeyNotFoundException. Kinds, configuration,
            /// metadata and selectors carry over. The builder keeps its own id, tag and dates, and
            /// the copied parts are appended to whatever it already holds.
            /// </summary>
            public Builder CopyFrom(PipelineTopology topology) // creates a copy with each operator and pipe id remapped to a new unique id, which is required when copying to create a new pipeline topology.
            {
                if (topology == null) return this;
                var ids = new Dictionary<Guid, Guid>();
                var mappedOperators = new List<Operator>();
                var mappedPipes = new List<Pipe>();

                foreach (var op in topology.Operators)
                {
                    // remap every operator to a new id. We need to keep track of mappings as they're required to remap pipes.

                    var newOperatorId = Guid.NewGuid();
                    mappedOperators.Add(new Operator.Builder().Id(newOperatorId).Kind(op.Kind).Configuration(op.Configuration).Metadata(op.Metadata).Build());
                    ids[op.Id] = newOperatorId;
                }

                foreach (var pipe in topology.Pipes)
                {
                    // remap every pipe to a new id and remap the source and sink ids to use the new operator ids.

                    var newPipeId = Guid.NewGuid();
                    var newSourceOperatorId = ids[pipe.SourceId];
                    var newSinkOperatorId = ids[pipe.SinkId];
                    mappedPipes.Add(new Pipe.Builder().Id(newPipeId).Source(newSourceOperatorId).Sink(newSinkOperatorId).Selector(pipe.Selector).Build());
                }

                var newEntryPointId = topology.EntryPointId == Guid.Empty ? Guid.Empty : ids[topology.EntryPointId];

                return EntryPoint(newEntryPointId).Metadata(topology.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value)).WithOperators(mappedOperators).WithPipes(mappedPipes);
            }

            public PipelineTopology Build()
            {
                // The dates are assigned through the object initializer, after the constructor's
                // checks have passed.
                return new PipelineTopology(_id, _tagId, _entry, _operators, _pipes, _metadata)
                {
                    DateCreated = _created,
                    DateLastModified = _lastModified,
                    DateLastExecuted = _lastExecuted
                };
            }
        }

        [Id(0)] public Guid? TagId { get; set; } // defines the abstract location which is associated with the originating Metadata.
        [Id(1)] public Guid EntryPointId { get; set; } // defines the entry point in the topology. Guid.Empty is Invalid and treated as a global operatorid, any operator can be the entry point.
        [Id(2)] public IList<Operator> Operators { get; }
        [Id(3)] public IList<Pipe> Pipes { get; }
        [Id(4)] public IDictionary<string, string> Metadata { get; } // any useful info
        [Id(5)] public DateTime? DateLastExecuted { get; set; }
    }
}
