/*
 * Produces a new batch of random doubles for each incoming batch and ignores the incoming data.
 * The column name, the count and the value range come from the options read in InitializeAsync.
 */
using System;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class RandomOperator : BasePipelineOperator
{
	private class Options
	{
		public int Min { get; set; }
		public int Max { get; set; }
		public int Count { get; set; }
		public string ColumnName { get; set; }

		public Options()
		{
			Min = 0;
			Max = Int32.MaxValue;
			Count = 1;
			ColumnName = "Data";
		}
	}

	private Options? _options;
	public override Task InitializeAsync(IPipelineOperatorContext context)
	{
		_options = context.Configuration<Options>();
		
		if (string.IsNullOrWhiteSpace(_options.ColumnName))
		{
			context.FatalError("Column name is required.");
		}
		
		return Task.CompletedTask;
	}

	public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		// A new Random is created on each call, so every batch draws fresh values.
		var builder = new DoubleArray.Builder();
		var rng = new Random();
		
		for (var i = 0; i < _options!.Count; i++)
		{
			// NextDouble is in [0, 1), so values fall in [Min, Max). With Min 10 and Max 20, a
			// draw of 0.25 gives 12.5. Casting Max to double first keeps Max − Min from
			// overflowing int.
			builder.Append((rng.NextDouble() * ((double)_options.Max - _options.Min)) + _options.Min);
		}

		var rbBuilder = new RecordBatch.Builder()
							.Append(
								_options.ColumnName, false, 
								builder);
		
		// Send the records to the next operator
		return context.ForwardAsync(rbBuilder.Build());
	}
}
