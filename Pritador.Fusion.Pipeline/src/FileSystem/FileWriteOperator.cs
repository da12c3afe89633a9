/*
 * A pipeline operator that writes the first value of a configured binary column to a file on a
 * configured file-system resource. The file path is a template evaluated per batch.
 * InitializeAsync validates the options, requiring ColumnName and FilePath, and builds that
 * template before ExecuteAsync runs. ExecuteAsync validates the column synchronously, then
 * schedules template evaluation, an existence check and the write. In append mode,
 * GetBufferStartPosition may drop the buffer's first line, such as a header, before the bytes are
 * written. Success emits a null batch, and every failure emits an empty batch on Error.
 */
using System.Text;
using Apache.Arrow;
using Pritador.ExpressionEngine;
using Pritador.ExpressionEngine.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.FileSystem.Enums;
using Pritador.Fusion.Pipeline.FileSystem.Models;

namespace Pritador.Fusion.Pipeline.FileSystem
{
    public class FileWriteOperator : BasePipelineOperator
    {
        /// <summary>
        /// Every failure path goes through ErrorAsync to Error, and the only other outcome is
        /// Success.
        /// </summary>
        public enum Selector
        {
            Success,
            Error
        }
        
        private IExpressionEvaluatorFactory _expressionEvaluatorFactory;

        private IExpressionTemplateEvaluator Template { get; set; }
        
        private FileWriteOptions Options { get; set; }

        public FileWriteOperator(IExpressionEvaluatorFactory expressionEvaluatorFactory)
        {
            _expressionEvaluatorFactory = expressionEvaluatorFactory;

            // A default instance keeps Options non-null until InitializeAsync replaces it with the
            // configured values.
            Options = new FileWriteOptions();
        }

        public override async Task InitializeAsync(IPipelineOperatorContext context)
        {
            Options = context.Configuration<FileWriteOptions>() !;
            if (this.Options == null!)
            {
                context.FatalError("Options configuration is missing");
                return;
            }

            if (string.IsNullOrWhiteSpace(Options?.ColumnName))
            {
                context.FatalError("A ColumnName is required");
                return;
            }

            if (string.IsNullOrWhiteSpace(Options?.FilePath))
            {
                context.FatalError("A FilePath is required");
                return;
            }

            // The path is kept as a template so each batch can produce its own file name.
            Template = _expressionEvaluatorFactory.CreateTemplateEvaluator(Options!.FilePath);
            await Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch? data, CancellationToken cancellationToken)
        {
            // Column checks run before scheduling, so a bad batch reports Error immediately
            // without touching the file system.
            var dataColumn = data.FindColumnByName(Options.ColumnName);
            if (dataColumn == null)
            {
                await ErrorAsync(context, $"Column <{Options.ColumnName}> was not found in the incoming dataset");
                return;
            }

            // In Apache.Arrow, StringArray derives from BinaryArray, so text columns pass this
            // check as well as binary ones.
            if (dataColumn is not BinaryArray column)
            {
                await ErrorAsync(context, $"Column <{Options.ColumnName}> of type <{dataColumn.Data.DataType.TypeId}> must be Binary or Text type");
                return;
            }

            // At least one row is required because only row 0 is written.
            if (column.Length == 0)
            {
                await ErrorAsync(context, $"Incoming data is empty. No data to write");
                return;
            }

            await context.ScheduleAsync(async _ =>
            {
                string? filename;
                // The resource named in the options supplies the file system for both the
                // existence check and the write.
                IFileSystem fileSystem = context.GetResourceTrait<IFileSystem>(Options.Resource);

                try
                {
                    filename = (await Template.EvaluateWithDataAsync(data, cancellationToken)).Content;
                }
                catch (ExpressionRuntimeException e)
                {
                    await ErrorAsync(context, $"Failed to evaluate filename. Check that the expression is valid. Error: {e.GetDisplayableMessage()}", e);
                    return;
                }
                catch (Exception e)
                {
                    await ErrorAsync(context, $"Failed to evaluate filename. Check that the expression is valid. Error: {e.Message}", e);
                    return;
                }
                
                try
                {
                    // A per-write copy replaces FilePath with the evaluated name, so the shared
                    // Options keep the template for later batches. The write mode and append
                    // settings travel with it.
                    var writeOptions = new FileWriteOptions
                    {
                        AppendOptions = Options.AppendOptions,
                        ColumnName = Options.ColumnName,
                        FilePath = filename,
                        Resource = Options.Resource,
                        WriteMode = Options.WriteMode
                    };

                    // Whether the file exists decides whether the IfFileExists setting skips the
                    // first line.
                    bool fileExists = await fileSystem.ExistsAsync(filename, cancellationToken);
                    // Only the first value of the column is written, and ToArray copies the chosen
                    // slice into the array handed to the write.
                    var data = GetBufferStartPosition(column.GetBytes(0), fileExists, Options).ToArray();

                    await fileSystem.WriteAllBytesAsync(filename, data, writeOptions, cancellationToken);
                    // Success signals completion with a null batch rather than forwarding the
                    // data.
                    await context.EmitAsync((RecordBatch?)null, Selector.Success);
                }
                catch (ApiException e)
                {
                    // Each known ApiException code picks a more specific message, and every code,
                    // known or not, still routes to Error.
                    switch (e.Code)
                    {
                        case "00000":
                            await ErrorAsync(context, $"<{filename}> is inaccessible due to permissions or filesystem attributes", e);
                            break;

                        case "00003":
                            await ErrorAsync(context, $"<{filename}> could not be written due to an invalid path. This may happen if the filename contains invalid characters or is too long", e);
                            break;

                        case "00002":
                            await ErrorAsync(context, $"<{filename}> could not be found or the filename refers to a directory", e);
                            break;

                        default:
                            await ErrorAsync(context, $"<{filename}> could not be written due to an unknown error", e);
                            break;
                    }
                }
                catch (ArgumentException e)
                {
                    // This catches the invalid-encoding error from GetBufferStartPosition, and its
                    // ArgumentOutOfRangeException too, since that derives from ArgumentException.
                    // The exception's own message is reported.
                    await ErrorAsync(context, e.Message, e);
                }
                catch (Exception e)
                {
                    await ErrorAsync(context, $"Unexpected error occurred. Could not write file: <{filename}>", e);
                }
            });
        }

        /// <summary>
        /// Returns the part of the buffer to write. Overwrite mode, IgnoreFirstLine.No, and
        /// IfFileExists with no file present all keep the whole buffer. Any other case skips
        /// everything up to and including the first delimiter, even when the file does not exist.
        /// </summary>
        private static ReadOnlySpan<byte> GetBufferStartPosition(ReadOnlySpan<byte> buffer, bool fileExists, FileWriteOptions options)
        {
            // If we aren't appending, then the buffer position is just the beginning of the buffer as we'll be replacing any content in the file
            if (options.WriteMode == WriteMode.Overwrite)
                return buffer;

            // If we aren't ignoring the first line, then we don't care if the file exists or not, we'll be appending it regardless
            if (options.AppendOptions.IgnoreFirstLine == IgnoreFirstLine.No)
                return buffer;

            // At this point, we know we're potentially not going to be writing the first line if it already exists.

            // Regardless of whether IfFileExists is true, if the file doesn't exist we can write the entire buffer from the get go
            if (options.AppendOptions.IgnoreFirstLine == IgnoreFirstLine.IfFileExists && !fileExists)
                return buffer;

            // At this point we need to find the index of the bytes that represent the newline depending on our encoding and locate them
            if (!TextEncoding.TryGetEncoding(options.AppendOptions.TextEncoding, out Encoding? encoding))
                throw new ArgumentException($"Invalid text encoding <{options.AppendOptions.TextEncoding}>");

            // Only "\n" and "\r\n" are recognized as delimiters, and any other value falls through
            // to the throwing arm of the switch below.
            bool unixNewline = options.AppendOptions.NewLineDelimiter == "\n";
            bool dosNewline = options.AppendOptions.NewLineDelimiter == "\r\n";

            // The encoding name must exactly match one of these lowercase keys, and each entry is
            // the delimiter in that encoding's code-unit width and byte order. An unlisted name or
            // delimiter throws ArgumentOutOfRangeException.
            var newLineBytes = options.AppendOptions.TextEncoding switch
            {
                "ascii" when unixNewline => new byte[] { 0x0A },
                "ascii" when dosNewline => new byte[] { 0x0D, 0x0A },

                "utf-8" when unixNewline => new byte[] { 0x0A },
                "utf-8" when dosNewline => new byte[] { 0x0D, 0x0A },

                "utf-16le" when unixNewline => new byte[] { 0x0A, 0x00 },
                "utf-16le" when dosNewline => new byte[] { 0x0D, 0x00, 0x0A, 0x00 },

                "utf-16be" when unixNewline => new byte[] { 0x00, 0x0A },
                "utf-16be" when dosNewline => new byte[] { 0x00, 0x0D, 0x00, 0x0A },

                "utf-32le" when unixNewline => new byte[] { 0x0A, 0x00, 0x00, 0x000 },
                "utf-32le" when dosNewline => new byte[] { 0x0D, 0x00, 0x00, 0x000, 0x0A, 0x00, 0x00, 0x00 },

                "utf-32be" when unixNewline => new byte[] { 0x00, 0x00, 0x00, 0x0A },
                "utf-32be" when dosNewline => new byte[] { 0x00, 0x00, 0x00, 0x0D, 0x00, 0x00, 0x00, 0x0A },
                _ => throw new ArgumentOutOfRangeException()
            };

            // The encoding/delimiter appear to be within our defined boundaries so find the index and slice at the appropriate place
            int newlinePosition = buffer.IndexOf(newLineBytes);
            // For example, with utf-8 and "\n", the buffer "id,name\n1,a\n" has its delimiter at
            // index 7, so the slice starts at 8 and "1,a\n" is written. If there is no delimiter,
            // the whole buffer is kept.
            return newlinePosition >=0 ? buffer[(newlinePosition + newLineBytes.Length)..] : buffer;
        }

        /// <summary>
        /// Logs the error with its optional exception and emits an empty batch on Error, the only
        /// failure port.
        /// </summary>
        private static async Task ErrorAsync(IPipelineOperatorContext context, string message, Exception? exception = null)
        {
            context.Error(exception, message);
            await context.EmitAsync(PipelineConstants.EmptyRecordBatch, Selector.Error);
        }
    }
}
