/*
 * A pipeline operator that reads a whole file from a configured file-system resource and emits its
 * bytes as a one-row binary batch. InitializeAsync must run first: it loads the options and builds
 * a filename template. ExecuteAsync evaluates that template against each incoming batch inside
 * work scheduled on the context. A successful read goes to Success with the data. Failures go to
 * NotFound, Unauthorized or Error with an empty batch, and ErrorAsync also signals Error for the
 * first two.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.FileSystem.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.FileSystem
{
    public class FileReadOperator : BasePipelineOperator
    {
        private IExpressionEvaluatorFactory _expressionEvaluatorFactory;

        /// <summary>
        /// This is the name of the single binary column in the emitted batch.
        /// </summary>
        private const string DataColumnName = "FileData";
        
        public FileReadOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
        {
            _expressionEvaluatorFactory = expressionEvaluatorFactory;
        }

        private FileReadOptions Options { get; set; }

        private IExpressionTemplateEvaluator Template { get; set; }

        public override async Task InitializeAsync(IPipelineOperatorContext context)
        {
            Options = context.Configuration<FileReadOptions>() !;
            // A missing configuration or file path ends initialization with a fatal error and
            // leaves Template unset.
            if (Options == null!)
            {
                context.FatalError("Options configuration is missing");
                return;
            }

            if (string.IsNullOrWhiteSpace(Options?.FilePath))
            {
                context.FatalError("A FilePath is required");
                return;
            }

            // FilePath is a template rather than a literal, so each batch can resolve to a
            // different file name.
            Template = _expressionEvaluatorFactory.CreateTemplateEvaluator(Options.FilePath);
            await Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch? data, CancellationToken cancellationToken)
        {
            // The evaluation and the read run as scheduled work, and their failures are caught
            // inside it and routed to selectors rather than thrown.
            await context.ScheduleAsync(async _ =>
            {
                string? filename;
                try
                {
                    // The template is evaluated against the current batch, which may be null.
                    filename = (await Template.EvaluateWithDataAsync(data, cancellationToken)).Content;
                }
                catch (ExpressionRuntimeException e)
                {
                    // An expression runtime error adds its displayable message to the log text.
                    // Any other exception gets only the generic message.
                    await ErrorAsync(context, Selector.Error, $"Failed to evaluate filename. Check that the expression is valid. Error: {e.GetDisplayableMessage()}", e);
                    return;
                }
                catch (Exception e)
                {
                    await ErrorAsync(context, Selector.Error, $"Failed to evaluate filename. Check that the expression is valid", e);
                    return;
                }
                
                try
                {
                    // The file system is looked up as a trait of the resource named in the
                    // options.
                    IFileSystem fileSystem = context.GetResourceTrait<IFileSystem>(Options!.Resource);
                    // Checking existence first sends a missing file to NotFound without relying on
                    // an exception.
                    if (!await fileSystem.ExistsAsync(filename, cancellationToken))
                    {
                        await ErrorAsync(context, Selector.NotFound, $"<{filename}> does not exist");
                        return;
                    }

                    using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                    // The whole file is loaded into memory and placed as a single row of the
                    // FileData column.
                    var bytes = await fileSystem.ReadAllBytesAsync(filename, cancellationToken);
                    var output = new RecordBatch.Builder()
                        .Append(DataColumnName, false, builder => builder.Binary(x => x.Append(bytes.AsSpan())))
                        .Build();

                    await context.EmitAsync(output, Selector.Success);
                }
                catch (ApiException e)
                {
                    // Each ApiException code maps to a selector: "00007" goes to NotFound, three
                    // other known codes go to Unauthorized, and anything else goes to Error.
                    switch (e.Code)
                    {
                        case "00000":
                            await ErrorAsync(context, Selector.Unauthorized, $"<{filename}> is inaccessible due to permissions or filesystem attributes", e);
                            break;

                        case "00007":
                            await ErrorAsync(context, Selector.NotFound, $"<{filename}> does not exist", e);
                            break;

                        case "00003":
                            await ErrorAsync(context, Selector.Unauthorized, $"<{filename}> could not be written due to an invalid path. This may happen if the filename contains invalid characters or is too long", e);
                            break;

                        case "00002":
                            await ErrorAsync(context, Selector.Unauthorized, $"<{filename}> could not be located, the filename refers to a directory, or the file or filesystem is otherwise inaccessible. This error may also mean a network error has occurred", e);
                            break;

                        default:
                            await ErrorAsync(context, Selector.Error, $"<{filename}> could not be written due to an unknown error", e);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any other failure during lookup, read or emit is routed to Unauthorized,
                    // which ErrorAsync then also signals on Error.
                    await ErrorAsync(context, Selector.Unauthorized, $"Unexpected error occurred. Could not read file: <{filename}>", e);
                }
            });
        }

        /// <summary>
        /// These are the output ports the operator emits to. Only Success carries file data.
        /// </summary>
        public enum Selector
        {
            Success,
            NotFound,
            Unauthorized,
            Error
        }

        /// <summary>
        /// Logs the error and emits an empty batch on the given selector. For any selector other
        /// than Error it also emits on Error, so Error fires once per failure; for example,
        /// NotFound emits on NotFound and then on Error.
        /// </summary>
        private static async Task ErrorAsync(IPipelineOperatorContext context, Selector selector, string message, Exception? exception = null)
        {
            context.Error(exception, message);
            await context.EmitAsync(PipelineConstants.EmptyRecordBatch, selector);
            if (selector != Selector.Error)
                await context.EmitAsync(PipelineConstants.EmptyRecordBatch, Selector.Error);
        }
    }
}
