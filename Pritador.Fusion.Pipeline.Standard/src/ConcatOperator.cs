/*
 * Collects rows from incoming Arrow record batches into windows and combines them into larger
 * batches through a mode-specific appender. InitializeAsync checks the span settings for the
 * configured WindowMode and creates one appender, which is kept for the operator's lifetime.
 * ExecuteAsync then hands every batch to that appender, so InitializeAsync must run first. The
 * nested State class copies rows into one array builder per column and fixes its schema from the
 * first batch it receives. It rejects later batches whose schema differs, then builds a batch and
 * resets itself when asked.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Pipeline.Standard;
using Pritador.Fusion.Pipeline.Standard.Window;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System.Text;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard
{
    public class ConcatOperator : BasePipelineOperator
    {
        private Options? _options;
        /// <summary>
        /// Stays null when InitializeAsync stops on a validation error, because that path returns
        /// before the appender switch.
        /// </summary>
        private IWindowAppender? _appender;

        public enum Selector
        {
            Success,
            NoData
        }

        /// <summary>
        /// Time requires a positive SpanMilliseconds, Count a positive SpanCount, and TimeOrCount
        /// both.
        /// </summary>
        public enum WindowMode
        {
            Count, Time, TimeOrCount
        }

        public override Task InitializeAsync(IPipelineOperatorContext context)
        {
            _options = context.Configuration<Options>();

            // A zero or negative span for the chosen mode stops the operator through FatalError
            // and returns before any appender is created.
            switch(_options.Mode)
            {
                case WindowMode.Time:
                    {
                        if(_options.SpanMilliseconds <= 0)
                        {
                            context.FatalError($"Span Milliseconds must be greater than zero in 'Time' mode");
                            return Task.CompletedTask;
                        }
                        break;
                    }
                case WindowMode.Count:
                    {
                        if (_options.SpanCount <= 0)
                        {
                            context.FatalError($"Span Count must be greater than zero in 'Count' mode");
                            return Task.CompletedTask;
                        }
                        break;
                    }
                case WindowMode.TimeOrCount:
                    {
                        if (_options.SpanCount <= 0 || _options.SpanMilliseconds <= 0)
                        {
                            context.FatalError($"Span Count & Span Milliseconds must be greater than zero in 'Both' mode");
                            return Task.CompletedTask;
                        }
                        break;
                    }
                default:
                    // Reached only for a Mode value outside the enum's defined members, for
                    // example an integer cast to WindowMode.
                    throw new InvalidOperationException($"Mode '{_options.Mode}' is not a valid selection");
            }

            // Every valid mode is covered, since the first switch has already rejected any other
            // value.
            switch (_options.Mode)
            {
                case WindowMode.Time:
                    _appender = new AppendTimeMode(_options);
                    break;
                case WindowMode.Count:
                    _appender = new AppendCountMode(_options);
                    break;
                case WindowMode.TimeOrCount:
                    _appender = new AppendCountOrTimeMode(_options);
                    break;
            };

            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {
            // Only the schema-mismatch ArgumentException, recognised by its message, is swallowed.
            // CheckSchema has already reported it through context.Error, so that batch is dropped
            // and the operator keeps running; any other exception propagates.
            try
            {
                await _appender!.AppendAsync(data, context);
            }
            catch (ArgumentException ex) when (ex.Message == State.SchemaMismatchError)
            {
                return;
            }
        }

        /// <summary>
        /// Row buffer for one window. Schema is null until the first AppendData and again after
        /// each BuildRecordBatch, and Builders holds one builder per column in schema order.
        /// </summary>
        public class State
        {
            public State()
            {
                Builders = new List<IArrowArrayBuilder>();
            }

            public DateTime LastEmitTime { get; set; }

            private List<IArrowArrayBuilder> Builders { get; }
            public int RowCount { get; private set; }
            public Schema? Schema { get; private set; }


            /// <summary>
            /// ExecuteAsync matches on this exact text, so both throw sites in CheckSchema use it
            /// as the exception message.
            /// </summary>
            public static readonly string SchemaMismatchError = "Schemas do not match";

            public void AppendData(IPipelineOperatorContext context, RecordBatch data, int startIndex, int length)
            {
                // The first call after construction or after a build fixes the schema and creates
                // one builder per column from that column's array.
                if (Schema == null)
                {
                    Schema = data.Schema;
                    for (int i = 0; i < data.ColumnCount; i++)
                    {
                        Builders.Add(data.Column(i).BuilderOf());
                    }
                }

                // On the first call the schema is compared with itself and passes. A later
                // mismatching batch throws here, before RowCount or any builder changes.
                CheckSchema(context, Schema, data);

                RowCount += length;

                for (int i = 0; i < data.ColumnCount; i++)
                {
                    // Copies rows startIndex through startIndex + length - 1 of every column; for
                    // example, startIndex 2 and length 3 append rows 2, 3 and 4. The caller must
                    // keep this range inside the batch.
                    for (int j = startIndex; j < (length + startIndex); j++)
                    {
                        data.Column(i).AppendTo(j, Builders[i]);
                    }
                }
            }

            private static void CheckSchema(IPipelineOperatorContext context, Schema? schema, RecordBatch rb)
            {
                string NullableText(Field field) => field.IsNullable ? "Nullable" : "Not Nullable";

                if (schema == null)
                {
                    return;
                }

                // Column count is checked first so the loop below can index the incoming schema by
                // the original field count without running past its end.
                if (schema.Fields.Count != rb.ColumnCount)
                {
                    context.Error($"Incoming schema does not match original schema. Column count mismatch.");
                    throw new ArgumentException(SchemaMismatchError);
                }

                // Name, type id and nullability differences are gathered for every field so one
                // error lists all mismatches. Only the type id is compared, so two timestamp types
                // with different units count as equal.
                var sb = new StringBuilder();

                for (int i = 0; i < schema.Fields.Count; i++)
                {
                    var originalField = schema.GetFieldByIndex(i);

                    var incomingField = rb.Schema.GetFieldByIndex(i);

                    if (originalField.Name != incomingField.Name)
                    {
                        sb.AppendLine($"Field '{incomingField.Name}' expected name to be '{originalField.Name}'");
                    }

                    if (originalField.DataType.TypeId != incomingField.DataType.TypeId)
                    {
                        sb.AppendLine($"Field '{incomingField.Name}' expected to be type '{originalField.DataType.TypeId}' but got '{incomingField.DataType.TypeId}'");
                    }

                    if (originalField.IsNullable != incomingField.IsNullable)
                    {
                        sb.AppendLine($"Field '{incomingField.Name}' expected to be '{NullableText(originalField)}' but got '{NullableText(incomingField)}'");
                    }                    
                }

                if(sb.Length > 0)
                {
                    context.Error(sb.ToString());
                    throw new ArgumentException(SchemaMismatchError);
                }
            }

            public RecordBatch? BuildRecordBatch()
            {
                var builder = new RecordBatch.Builder();

                // A null schema means nothing has been appended since construction or the last
                // build.
                if (Schema == null)
                {
                    return null;
                }

                for (int i = 0; i < Builders.Count; i++)
                {
                    var b = Builders[i];
                    var field = Schema.GetFieldByIndex(i);
                    builder.Append(field.Name, field.IsNullable, b.Build());
                }

                // Clearing the builders and the schema lets the next window take its schema from
                // whatever batch arrives first.
                Builders.Clear();                
                Schema = null;

                // If rows were never counted (only zero-length appends), the built arrays are
                // discarded and null is returned instead of an empty batch.
                if (RowCount == 0)
                {
                    return null;
                }

                RowCount = 0;

                return builder.Build();
            }
        }

        /// <summary>
        /// Only the settings used by Mode are validated; in Count mode, for example,
        /// SpanMilliseconds may be zero.
        /// </summary>
        public class Options
        {
            public int SpanMilliseconds { get; set; }

            public int SpanCount { get; set; }

            public WindowMode Mode { get; set; }
        }
    }
}
