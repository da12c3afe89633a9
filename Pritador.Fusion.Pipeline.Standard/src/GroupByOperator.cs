/*
 * Splits each incoming record batch into one output batch per distinct combination of values in
 * the configured group columns. InitializeAsync checks and stores the column names. ExecuteAsync
 * then walks the rows once and routes each row's cells into per-group AppendHelper arrays, held in
 * a dictionary whose comparer looks at the group cells. It builds one batch per group and emits
 * each on Success. The rented helper arrays go back to the shared pool once emission ends or
 * fails.
 */
using System.Buffers;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class GroupByOperator : BasePipelineOperator
{

	public enum Selector
	{
		Success = 0,
	}
	
	public class Options
	{
		public IEnumerable<string> Columns { get; set; }
	}
	
	private Options _options;
	private string[] _groupColumns;
	
	public override Task InitializeAsync(IPipelineOperatorContext context)
	{
		_options = context.Configuration<Options>();

		// An absent or empty column list stops the operator with a fatal error before
		// _groupColumns is set.
		if (_options.Columns == null || !_options.Columns.Any())
		{
			context.FatalError("No group columns selected");
			return Task.CompletedTask;
		}

		if (_options.Columns.Any(string.IsNullOrWhiteSpace))
		{
			context.FatalError($"Invalid Column Name/s");
			return Task.CompletedTask;
		}

		_groupColumns = _options.Columns.ToArray();
		return Task.CompletedTask;
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		// The comparer receives this array while it is still empty; the loop below fills it before
		// any row is looked up.
		var groupColumnRefs = new IArrowArray[_groupColumns.Length];
		// Groups are keyed by their first row; a row joins a group when its group cells are equal.
		var recordBatchGroups             = new Dictionary<int, AppendHelper[]>(new RowEqualityComparer(groupColumnRefs));
		for (var i = 0; i < _groupColumns.Length; i++)
		{
			var r = data.Column(_groupColumns[i]);
			groupColumnRefs[i] = r;
		}

		try
		{
			for (var rowN = 0; rowN < data.Length; rowN++)
			{
				if (!recordBatchGroups.TryGetValue(rowN, out var helpers))
				{
					// The pooled array may be longer than ColumnCount; only its first ColumnCount
					// slots are filled and read.
					helpers = ArrayPool<AppendHelper>.Shared.Rent(data.ColumnCount);
					for (var idx = 0; idx < data.ColumnCount; idx++)
					{
						helpers[idx] = new AppendHelper(data.Column(idx));
					}
					
					recordBatchGroups.Add(rowN, helpers);
				}

				for (var colN = 0; colN < data.ColumnCount; colN++)
				{
					helpers[colN].AppendRowValue(rowN);
				}
			}

			// One batch is emitted per distinct group key, in dictionary enumeration order, and
			// each keeps every input column, not just the group columns.
			foreach (var kv in recordBatchGroups)
			{
				var rb = new RecordBatch.Builder();
				for (var i = 0; i < data.ColumnCount; i++)
				{
					var f = data.Schema.GetFieldByIndex(i);
					rb.Append(f.Name, f.IsNullable, kv.Value[i].BuildArray());
				}

				await context.EmitAsync(rb.Build(), Selector.Success);
			}

		}
		finally
		{
			foreach (var kv in recordBatchGroups)
			{
				ArrayPool<AppendHelper>.Shared.Return(kv.Value, clearArray: false);
			}
		}
	}
}
