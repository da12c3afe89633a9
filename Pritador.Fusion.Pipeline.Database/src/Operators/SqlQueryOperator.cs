/*
 * Runs a SQL query, written as an expression template, for each incoming record batch and emits
 * the query result. InitializeAsync takes the query text either from the inline Command or from a
 * stored query found by QueryId in the resource configuration, then compiles it once into
 * Template. ExecuteAsync evaluates that template against each batch, turns its parameter
 * expressions into named parameters, and runs the command through the resource's IDatabase trait.
 * The result batch goes out on Success, while database failures send the input batch to
 * ConnectionFailed or CommandInvalid.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.Operators;

public class SqlQueryOperator : SqlOperator
{
    private IExpressionEvaluatorFactory ExpressionEvaluatorFactory { get; }

    public SqlQueryOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
    {
        ExpressionEvaluatorFactory = expressionEvaluatorFactory;
    }
    
    /// <summary>
    /// Compiled in InitializeAsync and reused for every batch.
    /// </summary>
    private IExpressionTemplateEvaluator Template { get; set; } = null!;

    private SqlQueryOptions Options { get; set; } = null!;

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        await base.InitializeAsync(context);

        Options = context.Configuration<SqlQueryOptions>();

        var resource = await context.GetResourceAsync(Options.Resource);
        var resourceConfig = resource.Configuration.GetConfiguration<SqlResourceConfiguration>();

        var query = string.Empty;
        // Command wins over QueryId when both are set; with neither, the query stays an empty
        // string and is still compiled.
        if (!string.IsNullOrEmpty(Options.Command))
        {
            query = Options.Command;
        }
        else if (Options.QueryId != null)
        {
            // SingleOrDefault returns null when no stored query has this id, which is reported as
            // fatal.
            var storedQuery = resourceConfig.Queries.SingleOrDefault(x => x.Id == Options.QueryId);

            if (storedQuery == null)
            {
                context.FatalError("Stored query was not found in resource configuration.");
                return;
            }

            // Stored query text is kept as Base64 of UTF-8 bytes, so it is decoded before
            // compiling.
            query = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(storedQuery.Query));
        }

        try
        {
            // A template that fails to compile is reported as fatal, and Template stays unset.
            Template = ExpressionEvaluatorFactory.CreateTemplateEvaluator(query, new ExpressionTemplateEvalOptions()
            {
                Optimize = true,
                ParameterResolver = new SqlParameterResolver()
            });
        }
        catch (ExpressionException ex)
        {
            context.FatalError(ex.GetDisplayableMessage());
        }
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        await context.ScheduleAsync(async grainFactory =>
        {
            var database = context.GetResourceTrait<Traits.IDatabase>(Options.Resource);

            try
            {
                var templateEval = await Template.EvaluateWithDataAsync(data, cancellationToken);

                var parameters = System.Collections.Immutable.ImmutableDictionary<string, object>.Empty;
                // Only numbers and strings can be parameters; any other value throws a
                // ProviderError DbContextException, which the handler below sends to
                // CommandInvalid.
                foreach (var expression in templateEval.Expressions.Where(x => x.IsParameter))
                {
                    switch (expression.Value)
                    {
                        case NumberValue num:
                            parameters = parameters.Add(expression.Key, num.Value);
                            break;
                        case StringValue str:
                            parameters = parameters.Add(expression.Key, str.Value);
                            break;
                        default:
                            throw new DbContextException(DbContextErrorCode.ProviderError, $"Unsupported value in expression template of type <{expression.Value.GetTypeId()}>");
                    }
                }

                var command = new Commands.DbQueryCommand
                {
                    Command = templateEval.Content,
                    Timeout = Options.CommandTimeout,
                    Parameters = parameters
                };
                // The second item of the returned tuple is dropped; on Success the query result,
                // not the input batch, is emitted.
                var (resultBatch, _) = await database.QueryParameterizedAsync(command, cancellationToken);

                await context.EmitAsync(resultBatch, Selectors.Success);
            }
            catch (ExpressionException ex)
            {
                // Template evaluation errors are reported, but nothing is emitted for this batch.
                context.Error(ex, ex.GetDisplayableMessage());
            }
            catch (Exception exception) when ((exception as DbContextException ?? exception.InnerException as DbContextException) is { } ex)
            {
                // The resource hands a database error on inside an ApiException.
                context.Log.LogError(ex, $"Failed to query database. Error Code [{ex.ErrorCode}]");

                context.Error(ex.GetDisplayableMessage());

                // ConnectionFailure and Timeout both send the input batch to ConnectionFailed;
                // every other code sends it to CommandInvalid.
                switch (ex.ErrorCode)
                {
                    case DbContextErrorCode.ConnectionFailure:
                    case DbContextErrorCode.Timeout:
                        await context.EmitAsync(data, Selectors.ConnectionFailed);
                        break;
                    default:
                        await context.EmitAsync(data, Selectors.CommandInvalid);
                        break;
                }
            }
        });
    }

    public class SqlQueryOptions: SqlOptions
    {

        /// <summary>
        /// Gets or sets the template command to execute against the database
        /// </summary>
        public string? Command { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds allowed for this operation
        /// </summary>
        public int CommandTimeout { get; set; }
        
        /// <summary>
        /// Used only when Command is empty; matched against StoredQuery.Id in the resource
        /// configuration.
        /// </summary>
        public Guid? QueryId { get; set; }
    }

    public enum Selectors
    {
        Success,
        ConnectionFailed,
        CommandInvalid
    }
}
