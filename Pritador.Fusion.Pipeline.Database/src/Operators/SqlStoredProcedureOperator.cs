using System.Text;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Components;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.Fusion.Pipeline.Database.Extensions;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Traits;
using Pritador.StoreForward;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.Operators;

/// <summary>
/// Represents an operator that executes a SQL stored procedure in a database.
/// </summary>
/// <remarks>
/// The Options property specifies the configuration details for the stored procedure,
/// including its name and arguments.
/// The InitializeAsync method validates the configured procedure name and schema.
/// The ExecuteAsync method is the core logic of the Operator and is invoked for each
/// incoming dataset.
/// </remarks>
public class SqlStoredProcedureOperator : SqlOperator
{
    /// <summary>
    /// Initializes an instance of the SqlStoredProcedureOperator class and validates its options.
    /// </summary>
    /// <param name="context">The context of the pipeline operator.</param>
    /// <returns>
    /// A task representing the asynchronous initialization operation.
    /// </returns>
    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        await base.InitializeAsync(context);

        var op = context.Configuration<Options>();

        // The Name identifier takes precedence; the obsolete StoredProcedureName and the separate
        // Schema property are fallbacks for configurations that lack it.
        var name = op.Name?.Name ?? op.StoredProcedureName;
        var schema = op.Name?.Schema ?? op.Schema;

        // Missing provider types only trigger a warning and do not stop initialization, unlike a
        // missing name or schema.
        if (op.Parameters is { } && op.Parameters.Any(x => string.IsNullOrEmpty(x.ProviderDataType)))
        {
            context.Warning($"One or more of the configured stored procedure parameters is missing provider type information. Update the configuration by opening the configuration panel and click update.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            context.FatalError("Stored procedure name is not set");
        }

        if (string.IsNullOrWhiteSpace(schema))
        {
            context.FatalError("Stored procedure schema is not set");
        }
    }


    /// <summary>
    /// Executes the stored procedure operation.
    /// </summary>
    /// <param name="context">The pipeline operator context.</param>
    /// <param name="data">The input data whose last row supplies the parameter values.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>();
        var parameters = options.Parameters ?? System.Array.Empty<Options.Parameter>();
        // Verification reports its own errors and warnings, so a false result just skips the call
        // without emitting anything.
        if (!VerifyConfiguration(context, parameters, data))
        {
            return;
        }

        // Built with the same Name-over-legacy precedence used in InitializeAsync so validation
        // and execution agree on the target.
        var identifier = new DbIdentifier(
            options.Name?.Name ?? options.StoredProcedureName,
            options.Name?.Schema ?? options.Schema,
            options.Name?.Catalog,
            options.Name?.Server
        );

        var command = new DbStoredProcedureCommand
        {
            Name = identifier,
            Options = new StoredProcedureOptions
            {
                Bypass = options.BypassStoreForward,
                Name = identifier,
                Parameters = parameters.Select(x => new StoredProcedureOptions.ParameterValue
                {
                    Name = x.Name,
                    Value = (x.Direction == ParameterDirection.Output
                        ? x.TypeId.ToDefaultValue()
                        : data.Column(x.Name).GetValue(data.Length - 1)),
                    Type = x.TypeId,
                    Direction = x.Direction,
                    MaxCharacterLength = x.MaxCharacterLength,
                    ProviderDataType = x.ProviderDataType
                }).ToArray()
            }
        };

        // Work is handed to the scheduler, so the database call and every emit happen there rather
        // than inline; ExecuteAsync returns once scheduling completes.
        await context.ScheduleAsync(async grainFactory =>
        {
            var database = context.GetResourceTrait<IDatabase>(options.Resource);

            try
            {
                var result = await database.CallAsync(command, data, cancellationToken);
                // Any result other than OK sends the original input to the store-and-forward
                // output, and neither the result rows nor the output parameters are emitted for
                // that call.
                if (result.Action != StoreForwardAction.OK)
                {
                    await context.EmitAsync(data, Selector.StoreForward);
                    return;
                }

                // Result rows and output parameters are independent; either, both or neither may
                // be present and each goes to its own output.
                if (result.Dataset != null)
                {
                    await context.EmitAsync(result.Dataset, Selector.Dataset);
                }

                if (result.Parameters != null)
                {
                    await context.EmitAsync(result.Parameters, Selector.Parameters);
                }
            }
            catch (DbContextException e)
            {
                context.Error(e.GetDisplayableMessage());
                await context.EmitAsync(data, Selector.Error);
            }
            catch (Exception e)
            {
                // Unexpected failures log the full exception but show the user only a generic
                // message naming the procedure.
                var message = $"Encountered an unexpected error while executing stored procedure '[{identifier.Schema}].[{identifier.Name}]'";
                context.Log.LogError(e, message);
                context.Error(message);
                await context.EmitAsync(data, Selector.Error);
            }
        });
    }


    /// <summary>
    /// Verifies the input data against the provided parameters of the stored procedure.
    /// </summary>
    /// <param name="context">The context of the pipeline operator.</param>
    /// <param name="parameters">The parameters of the stored procedure.</param>
    /// <param name="data">The input data to be verified.</param>
    /// <returns>True if the input data matches the parameters of the stored procedure; otherwise, false.</returns>
    public static bool VerifyConfiguration(IPipelineOperatorContext context, ICollection<Options.Parameter> parameters, RecordBatch data)
    {
        static bool IfParameterIsMissingInDataset(Options.Parameter param, RecordBatch data)
        {
            // output variables do not need to be present in the incoming resultset
            if (param.Direction == ParameterDirection.Output)
            {
                return false;
            }

            // A null field means the name was not found in the incoming schema.
            return data.Schema.GetFieldByName(param.Name) == null;
        }

        static bool IfParameterHasMismatchedType(Options.Parameter param, RecordBatch data)
        {
            return data.Schema.GetFieldByName(param.Name)?.DataType.TypeId != param.TypeId;
        }

        // Output parameters are excluded up front, so neither the missing-field nor the type check
        // ever applies to them; they take no value from the incoming data.
        var typedParameters = parameters.Where(x => x.Direction != ParameterDirection.Output).ToArray();

        var missingParameters = typedParameters
            .Where(x => IfParameterIsMissingInDataset(x, data));

        // Only parameters whose field exists but has a different type land here; a field that is
        // absent gives a null type id that also differs, so the null filter below drops it to keep
        // it reported as missing rather than mismatched.
        var mismatchedTypes = typedParameters
            .Where(x => IfParameterHasMismatchedType(x, data))
            .Select(x => (Param: x, Column: data.Schema.GetFieldByName(x.Name) ?? default!))
            .Where(x => x.Column != null);

        if (missingParameters.Any() || mismatchedTypes.Any())
        {
            var builder = new StringBuilder();
            builder.Append("Encountered errors with incoming dataset. ");

            // When the batch is empty, the shared empty-dataset message is added so the user can
            // tell that the schema, not the values, caused the failure.
            if (data.IsEmpty())
            {
                builder.Append($"{PipelineConstants.EmptyDatasetMessage} ");
            }

            if (missingParameters.Any())
            {
                builder.Append($"The following fields were missing from the incoming dataset ");
                builder.Append("[").AppendJoin(',', missingParameters.Select(x => x.Name)).Append("]. ");
            }

            if (mismatchedTypes.Any())
            {
                var fields = mismatchedTypes
                      .Select(x => $"'{x.Param.Name}' expected '{x.Param.TypeId}' but got '{x.Column.DataType.TypeId}'");

                builder.Append($"The following field types did not match the incoming dataset [");
                builder.AppendJoin(',', fields);
                builder.Append("]. ");
            }

            context.Error(builder.ToString());
            return false;
        }

        // this check is after the verification above to inform the user that we would have
        // run the stored procedure if we had any data.
        if (data.Length == 0 && typedParameters.Any())
        {
            context.Warning("Incoming dataset was empty. Stored procedure was not executed.");
            return false;
        }

        // Extra rows are ignored rather than rejected; the procedure is called once per batch.
        if (data.Length > 1)
        {
            context.Warning("For incoming datasets with more than one row, only the last row is used to fill stored procedure parameters.");
        }

        return true;
    }

    /// <summary>
    /// Each value names a separate output: result rows, output parameters, failed input, and input
    /// deferred for retry.
    /// </summary>
    public enum Selector
    {
        Dataset,
        Parameters,
        Error,
        StoreForward
    }

    /// <summary>
    /// Represents the configuration options for the SQL StoredProcedure operator.
    /// </summary>
    /// <remarks>
    /// The options can be configured using the <see cref="SqlStoredProcedureOperator.Options"/> class.
    /// </remarks>
    public class Options : SqlOptions
    {
        /// <summary>
        /// Gets or sets the identifier of the stored procedure.
        /// </summary>
        [PropertyRowMetadata(IsDynamicPropertyOracle = true, Label = "Procedure Name", Row = 1)]
        public DbIdentifier? Name { get; set; }

        /// <summary>
        /// Gets or sets the schema name for the database query.
        /// </summary>
        [PropertyRowMetadata(Label = "Schema", Row = 1)]
        public string? Schema { get; set; }


        /// <summary>
        /// Kept only for reading older configurations; hidden from the panel.
        /// </summary>
        [Obsolete("Use SqlStoredprocedureOperator.Options.Name instead.")]
        [PropertyRowMetadata(Hidden = true)]
        public string StoredProcedureName { get; set; }

        /// <summary>
        /// Gets or sets the parameters for the stored procedure or SQL query.
        /// </summary>
        [PropertyRowMetadata(Row = 3, Label = "Parameters")]
        public ICollection<Parameter> Parameters { get; set; }

        /// <summary>
        /// Represents a parameter for the SQL stored procedure operator options.
        /// </summary>
        public class Parameter
        {
            /// <summary>
            /// Gets or sets the name of the parameter.
            /// </summary>
            [PropertyRowMetadata(IsDynamicPropertyOracle = true)]
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the type of the parameter.
            /// </summary>
            [PropertyRowMetadata(IsDynamicPropertyOracle = true)]
            public ArrowTypeId TypeId { get; set; }

            /// <summary>
            /// Gets or sets the direction of the parameter for the SQL stored procedure operator options.
            /// </summary>
            [PropertyRowMetadata(IsParameterDirectionOracle = true)]
            public ParameterDirection Direction { get; set; }

            /// <summary>
            /// Gets or sets the maximum character length for the parameter.
            /// </summary>
            [PropertyRowMetadata(IsDynamicPropertyOracle = true)]
            public int? MaxCharacterLength { get; set; }

            /// <summary>
            /// Gets or sets the provider data type for the parameter.
            /// </summary>
            [PropertyRowMetadata(Hidden = true)]
            public string? ProviderDataType { get; set; }
        }
    }
}
