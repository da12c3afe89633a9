/*
 * Turns an Arrow record batch into CSV text and emits it as a one-row batch with a single string
 * column. A batch with no columns goes to Error. A batch with columns but zero rows goes to
 * NoDataRows unchanged. Any other batch is written to an in-memory stream with the configured
 * delimiters, headers, encoding and date format, then emitted on Success.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard.Csv;

public class ToCsvOperator : BasePipelineOperator
{
	public class Options
	{
		public Options()
		{
			Delimiter = ",";
			RowDelimiter = "\r\n";
			OutputColumn = "Data";
			Encoding = "utf-8";
		}

		public string OutputColumn { get; set; }
		public string Delimiter { get; set; }
		public string RowDelimiter { get; set; }
		public bool IncludeHeaders { get; set; }
		public string? Encoding { get; set; }
		public string? DateFormat { get; set; }
	}

	public enum Selector
	{
		Success,
		NoDataRows,
		Error
	}

	/// <summary>
	/// Missing configuration only produces a warning here, because ExecuteAsync builds its own
	/// fallback options on every call.
	/// </summary>
	public override Task InitializeAsync(IPipelineOperatorContext context)
	{
		if (context.Configuration<Options>() is null)
			context.Warning($"Operator is not configured, using default configuration.");

		return Task.CompletedTask;
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		// Data is empty (no columns, but maybe rows) -- This operator is not designed to handle this
		if (data.IsEmpty())
		{
			context.Error(PipelineConstants.EmptyDatasetMessage);
			await context.EmitAsync(data, Selector.Error);
			return;
		}

		// Data has no rows
		if (data.Length == 0)
		{
			await context.EmitAsync(data, Selector.NoDataRows);
			return;
		}

		// Without configuration, headers are written and dates use the "O" round-trip format. An
		// Options instance built from configuration starts with no headers and no date format
		// unless they are set.
		var options = context.Configuration<Options>() ?? new Options()
		{
			Delimiter = ",",
			IncludeHeaders = true,
			OutputColumn = "Data",
			RowDelimiter = "\r\n",
			Encoding = "utf-8",
			DateFormat = "O"
		};

		var stream = new MemoryStream();
		var csvOptions = new CsvRecordBatchExtensions.CsvRecordBatchOptions(
			options.Delimiter,
			options.RowDelimiter,
			options.IncludeHeaders,
			options.Encoding,
			options.DateFormat
		);
		await data.WriteCsvAsync(stream, csvOptions);

		await stream.FlushAsync();
		stream.Position = 0;

		var encoded = System.Text.Encoding.UTF8.GetString(stream.ToArray());
		// The output column is non-nullable and holds exactly one value: the whole CSV text.
		var output = new RecordBatch.Builder()
			.AppendValue(encoded, options.OutputColumn, false)
			.Build();
		await context.EmitAsync(output, Selector.Success);
	}
}
