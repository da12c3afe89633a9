/*
 * Reads cell ranges from one worksheet of an XLSX file carried in the incoming batch and emits
 * them as a typed Arrow record batch. InitializeAsync checks the configuration against a regex and
 * raises fatal errors. ExecuteAsync reads the configuration again, checks the sheet name and
 * ranges through ClosedXML, and calls ReadFileAsync, which loads the workbook and fills one
 * StringParseBuilder per configured column. Each cell becomes a string through GetCellValue and is
 * then parsed into the column's Arrow type. The results go to Success, and any failure sends the
 * original batch to an error selector.
 */
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Apache.Arrow;
using Apache.Arrow.Types;

using ClosedXML.Excel;
using ClosedXML.Excel.CalcEngine;
using Apache.Arrow.Memory;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// The ReadExcelOperator can load documented defined in Excel format (XLSX).
/// </summary>
public class ReadExcelOperator : BasePipelineOperator
{
    /// <summary>
    /// Success carries the parsed batch, and every other selector carries the unchanged input
    /// batch. ValueOverflowError is set to 4, so the value 3 is not assigned.
    /// </summary>
    public enum Selector
    {
		/// <summary>
		/// The job execution succeeded.
		/// </summary>
		Success,
		/// <summary>
		/// Could not open or parse the file metadata, could mean the file is corrupt or the format unrecognized.
		/// </summary>
		InvalidConfiguration,
		/// <summary>
		/// The data does not match the expected format
		/// </summary>
		DataFormatError,
		/// <summary>
		/// The data exceeds the permitted bounds of the data type specified. Resize the column data type.
		/// </summary>
		ValueOverflowError = 4
	}

	#region Data and Configuration Records
	public class Options
	{
		public string Worksheet { get; set; }
		public IEnumerable<Column> Columns { get; set; }
	}

	/// <summary>
	/// Title names the Arrow field and DataType picks the builder and the parser. Nullable decides
	/// whether blank cells become nulls or errors, and UseCachedValue reads stored formula results
	/// without recalculating them.
	/// </summary>
	public class Column
	{
		public string Title { get; set; }
		public string Range { get; set; }
		public ArrowTypeId DataType { get; set; }
		public bool Nullable { get; set; }
		public bool UseCachedValue { get; set; }
	}
	#endregion

	/// <summary>
	/// Accepts an external reference such as [Book]Sheet!A1:B9, a sheet-qualified range such as
	/// Sheet!A1:B9, or a bare range whose two ends share either the column letters (A1:A10, through
	/// \1) or the row number (A1:F1, through \2). The $ character is allowed for absolute
	/// references.
	/// </summary>
	private static readonly Regex ValidCellRange =
		new Regex(@"^\[.+\].+![$a-zA-Z]+\d+:[$a-zA-Z]+\d+|.+![$a-zA-Z]+\d+:[$a-zA-Z]+\d+|([$a-zA-Z]+)(\d+):(\1\d+|[$a-zA-Z]+\2)$");

	/// <summary>
	/// Numeric timestamps are added as days from this base (Excel's serial dates), so a cell value
	/// of 2 becomes 1900-01-01.
	/// </summary>
	private static readonly DateTimeOffset ExcelEpoch = new DateTimeOffset(1899, 12, 30, 0, 0, 0, TimeSpan.Zero);

	#region Operator Override

	public override Task InitializeAsync(IPipelineOperatorContext context)
	{
		var options = context.Configuration<Options>();

		ValidateConfiguration(options, context);
		
		return Task.CompletedTask;
	}

	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		var options = context.Configuration<Options>();


		StringBuilder? sb = null;

		try
        {
			// A bad sheet name is only logged. Execution continues, and only the range check below
			// can stop it before the file is read.
			ClosedXML.Excel.XLHelper.ValidateSheetName(options.Worksheet);
		}
		catch (ArgumentException ex)
        {
			context.Error(ex, "Sheet name '{0}' is invalid", options.Worksheet);
		}

		foreach (var column in options.Columns)
        {
			// Invalid ranges are collected into one message so that all of them are reported
			// together.
			if (!ClosedXML.Excel.XLHelper.IsValidRangeAddress(column.Range))
            {
				sb ??= new StringBuilder();
				sb.AppendFormat("Column '{0}' has an invalid range value of '{1}'", column.Title, column.Range);
				sb.AppendLine();
			}
        }

		if (sb != null)
        {
			context.Error(sb.ToString());

			await context.EmitAsync<Selector>(data, Selector.InvalidConfiguration);
			return;
		}


		try
		{
			
			var results = await ReadFileAsync(context, data, options, cancellationToken);

			// A null result means ReadFileAsync has already logged the problem and emitted an
			// error selector, so returning here avoids a second emission.
			if (results is null)
			{
				return;
			}

			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}


			await context.EmitAsync(results, Selector.Success);
		}
		catch (ArgumentException ex)
		{
			context.Error(ex, ex.Message);

			await context.EmitAsync<Selector>(data, Selector.InvalidConfiguration);
		}
		catch (FormatException ex)
		{
			context.Error(ex, "Invalid or unexpected data format");
			await context.EmitAsync<Selector>(data, Selector.DataFormatError);
		}
		catch (OverflowException ex)
		{
			context.Error(ex, "Overflow");
			await context.EmitAsync<Selector>(data, Selector.ValueOverflowError);
		}
		catch (Exception ex)
		{
			context.Error(ex, "Invalid data or configuration");

			await context.EmitAsync<Selector>(data, Selector.InvalidConfiguration);
		}
    }
    #endregion
    #region Data type handling
    /// <summary>
    /// Turns a cell into the string that StringParseBuilder.Parse expects. Only timestamps get
    /// special handling: a blank cell gives null, and a date, number or text cell is converted and
    /// written with ToIsoString. Parse later reads that string with ParseExact and the "O" format.
    /// Every other type uses the cell's own ToString.
    /// </summary>
    private static string? GetCellValue(XLCellValue cellValue, ArrowTypeId dataType)
    {
        if (dataType == ArrowTypeId.Timestamp)
        {
            if (string.IsNullOrWhiteSpace(cellValue.ToString()))
            {
                return null;
            }
            if (cellValue.IsDateTime)
            {
                return cellValue.GetDateTime().ToIsoString();
            }
            else if (cellValue.IsNumber)
            {
                // The number is a serial day count from ExcelEpoch, and any fractional part adds a
                // time of day, so 1.5 is noon on the day after the epoch.
                return ExcelEpoch.AddDays(cellValue.GetNumber()).ToIsoString();
            }
            else if (cellValue.IsText)
            {
                // Text that DateTimeOffset.Parse cannot read throws FormatException, which
                // ReadFileAsync reports as DataFormatError.
                return DateTimeOffset.Parse(cellValue.GetText()).ToIsoString();
            }

            throw new FormatException($"Unable to parse timestamp from cell type {cellValue.Type}");
        }
        return cellValue.ToString();
    }
    #endregion
    #region Helpers
    /// <summary>
    /// Reads only the first FileData entry of the batch. Every column is filled to the length of
    /// the longest range, so all Arrow columns come out the same length. On any problem the method
    /// logs it, emits the input batch to an error selector itself and returns null.
    /// </summary>
    private async Task<RecordBatch?> ReadFileAsync(IPipelineOperatorContext context, RecordBatch data, ReadExcelOperator.Options options, CancellationToken cancellationToken)
	{
		var rbBuilder = new RecordBatch.Builder();

		BinaryArray fileDataArray = (BinaryArray)data.Column("FileData");

		// Takes bytes from the start of the value buffer up to the length of entry 0, which is the
		// first file in the batch.
		ReadOnlyMemory<byte> bytes = fileDataArray.ValueBuffer.Memory.Slice(0, fileDataArray.GetValueLength(0));

		using (var stream = new MemoryWrapperStream(bytes, bytes.Length))
		{
			var wb = new XLWorkbook(stream);
			if (!wb.TryGetWorksheet(options.Worksheet, out var sheet))
			{
				context.Error("Worksheet '{0}' was not found in the document", options.Worksheet);
				await context.EmitAsync(data, Selector.InvalidConfiguration);
				return null;
			}

			// With ranges A1:A10 and B1:B4, maxLength is 10 and column B receives six padding
			// values.
			var maxLength = options.Columns.Select(c => sheet.Range(c.Range).Cells().Count()).Max();
			
            foreach (var column in options.Columns)
            {
                var builder = new StringParseBuilder(rbBuilder, column);

				var currentRange = sheet.Range(column.Range);
				var cellCount = currentRange.Cells().Count();

				var numColumns = Math.Abs(currentRange.ColumnCount());
				var numRows = Math.Abs(currentRange.RowCount());
				// A range must be one-dimensional. For example, A1:B3 has 2 columns and 3 rows and
				// is rejected.
				if (numColumns > 1 && numRows > 1)
				{
					context.Error(
						"The range '{0}' for column '{1}' selects {2} columns and {3} rows. Ranges can only have multiple columns or multiple rows, but not both.",
						column.Range, column.Title, numColumns, numRows);
					await context.EmitAsync(data, Selector.InvalidConfiguration);
					return null;
                }


				for (int cell = 0; cell < maxLength; cell++)
				{
					// This is the padding for rows past the end of this range: "0" for numbers,
					// "false" for booleans and "" for everything else.
					string? cellValue = DefaultValueForType(column.DataType);
					try
					{	
						// Rows past the end of a shorter range take the default value.
						if (cell < cellCount)
						{
							var currentCell = currentRange.Cells().ElementAt(cell);
							// The cached value is used when UseCachedValue asks for it or when the
							// formula needs no recalculation. Otherwise, Value recalculates the
							// formula.
							if (column.UseCachedValue == true || currentCell.NeedsRecalculation == false)
							{
								cellValue = GetCellValue(currentCell.CachedValue, column.DataType);
							}
							else
							{
								try
								{
									cellValue = GetCellValue(currentCell.Value, column.DataType);
								}
								catch (ExpressionParseException)
								{
									// Field could not be recalculated due to nonexistent tabs, etc, use cachedvalue as fallback
									var filename = ArrayExtensions.GetStringSafe((StringArray)(data.Column("Filename")), cell, Encoding.UTF8);
									context.Error(
										$"Could not recalculate value in field {currentCell.Address} in sheet {options.Worksheet} from {filename}");
									cellValue = GetCellValue(currentCell.CachedValue, column.DataType);
								}
							}
						}

						// Empty text in a non-string column, including the "" padding used for
						// timestamps, becomes null when the column is nullable. Otherwise it stops
						// the whole read with DataFormatError.
						if (column.DataType != ArrowTypeId.String && String.IsNullOrEmpty(cellValue))
						{
							if (column.Nullable)
							{
								builder.AppendNull();
								continue;
							}
							context.Error(@"Encountered null value for column '{0}'", column.Title);
							await context.EmitAsync(data, Selector.DataFormatError);
							return null;
						}

						// String columns skip the check above, so an empty cell is stored as an
						// empty string rather than null.
						if (cellValue != null)
						{
							builder.Parse(cellValue);
						}
						else if (cellValue == null && column.Nullable)
						{
							builder.AppendNull();
						}
						else
						{
							context.Error(@"Encountered null value for column '{0}'", column.Title);
							await context.EmitAsync(data, Selector.DataFormatError);
							return null;
						}
					}
					catch (FormatException ex)
					{
						context.Error(ex, 
							@"Unable to parse value '{0}' into type {1} for column '{2}'",
							cellValue, column.DataType.ToString(), column.Title);
						
						await context.EmitAsync(data, Selector.DataFormatError);
						return null;
					}
				}
				// Adds the finished column to rbBuilder. This happens only after all maxLength
				// rows are appended, so columns keep their configured order.
				builder.Build();
			}
		}
		return rbBuilder.Build();
	}

	/// <summary>
	/// Any type not listed, Timestamp among them, gets "", which ReadFileAsync's empty check treats
	/// as a missing value.
	/// </summary>
	private string? DefaultValueForType(ArrowTypeId columnDataType)
    {
		switch (columnDataType)
        {
			case ArrowTypeId.Int8:
			case ArrowTypeId.UInt8:
			case ArrowTypeId.Int16:
			case ArrowTypeId.UInt16:
			case ArrowTypeId.Int32:
			case ArrowTypeId.UInt32:
			case ArrowTypeId.Int64:
			case ArrowTypeId.UInt64:
			case ArrowTypeId.Float:
			case ArrowTypeId.Double:
				return "0";
			case ArrowTypeId.String:
				return "";
			case ArrowTypeId.Boolean:
				return "false";
			default:
				return "";
        }
    }

	/// <summary>
	/// Pairs one Arrow array builder with its Column settings. The constructor picks the builder
	/// from DataType and throws for an unsupported type, which ExecuteAsync reports as
	/// InvalidConfiguration. Parse appends each converted value, and Build adds the finished array
	/// under the column's title and nullability.
	/// </summary>
	protected class StringParseBuilder
	{
		public StringParseBuilder(RecordBatch.Builder rbBuilder, Column column)
		{
			_rbBuilder = rbBuilder;
			_column = column;
			_builder = CreateBuilder();
		}

		public void Build()
		{
			_rbBuilder.Append(_column.Title, _column.Nullable, _builder.Build());
		}

		private readonly RecordBatch.Builder _rbBuilder;
		private readonly Column _column;
		private readonly IArrowArrayBuilder _builder;
		#region Private Methods
		private IArrowArrayBuilder CreateBuilder()
		{
			switch (_column.DataType)
			{
				case ArrowTypeId.Boolean:
					return new BooleanArray.Builder();
				case ArrowTypeId.Int8:
					return new Int8Array.Builder();
				case ArrowTypeId.Int16:
					return new Int16Array.Builder();
				case ArrowTypeId.Int32:
					return new Int32Array.Builder();
				case ArrowTypeId.Int64:
					return new Int64Array.Builder();
				case ArrowTypeId.UInt8:
					return new UInt8Array.Builder();
				case ArrowTypeId.UInt16:
					return new UInt16Array.Builder();
				case ArrowTypeId.UInt32:
					return new UInt32Array.Builder();
				case ArrowTypeId.UInt64:
					return new UInt64Array.Builder();
				case ArrowTypeId.Float:
					return new FloatArray.Builder();
				case ArrowTypeId.Double:
					return new DoubleArray.Builder();
				case ArrowTypeId.String:
					return new StringArray.Builder();
				case ArrowTypeId.Timestamp:
					return new TimestampArray.Builder();
				default:
					throw new Exception($"Unsupported column type '{_column.DataType}'");
			}
		}

		public void AppendNull() => _builder.AppendNull();

		/// <summary>
		/// Dispatches on the concrete builder type. The numeric parsers throw FormatException for
		/// malformed text and OverflowException for out-of-range values, and the method returns
		/// true whenever it does not throw.
		/// </summary>
		public bool Parse(string value)
		{
			if (_builder is BooleanArray.Builder boolBuilder)
			{
				boolBuilder.Append(Boolean.Parse(value));
			}
			else if (_builder is UInt8Array.Builder byteBuilder)
			{
				byteBuilder.Append(Byte.Parse(value));
			}
			else if (_builder is Int8Array.Builder sbyteBuilder)
			{
				sbyteBuilder.Append(SByte.Parse(value));
			}
			else if (_builder is UInt16Array.Builder uint16Builder)
			{
				uint16Builder.Append(UInt16.Parse(value));
			}
			else if (_builder is Int16Array.Builder int16Builder)
			{
				int16Builder.Append(Int16.Parse(value));
			}
			else if (_builder is UInt32Array.Builder uint32Builder)
			{
				uint32Builder.Append(UInt32.Parse(value));
			}
			else if (_builder is Int32Array.Builder int32Builder)
			{
				int32Builder.Append(Int32.Parse(value));
			}
			else if (_builder is UInt64Array.Builder uint64Builder)
			{
				uint64Builder.Append(UInt64.Parse(value));
			}
			else if (_builder is Int64Array.Builder int64Builder)
			{
				int64Builder.Append(Int64.Parse(value));
			}
			else if (_builder is FloatArray.Builder floatBuilder)
			{
				floatBuilder.Append(Single.Parse(value));
			}
			else if (_builder is DoubleArray.Builder doubleBuilder)
			{
				doubleBuilder.Append(Double.Parse(value));
			}
			else if (_builder is StringArray.Builder stringBuilder)
			{
				stringBuilder.Append(value, encoding: null);
			}
			else if (_builder is TimestampArray.Builder timestampBuilder)
			{
				// Timestamps must match the round-trip "O" format exactly, and any other text
				// throws FormatException.
				timestampBuilder.Append(DateTimeOffset.ParseExact(value, "O", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat));
			}
			else
			{
				throw new Exception($"Unsupported column type '{_column.DataType}'");
			}
			return true;
		}
		#endregion
    }
	/// <summary>
	/// Each failed check raises a fatal error. Only a null configuration returns early, so the
	/// later checks run even after an earlier one has failed.
	/// </summary>
	private void ValidateConfiguration(Options options, IPipelineOperatorContext context)
	{
		if (options == null)
		{
			context.FatalError("Configuration not set");
			return;
		}
		
		if (string.IsNullOrEmpty(options.Worksheet))
		{
			context.FatalError("Invalid configuration. Worksheet name is not configured.");
		}

		if (!options.Columns.Any())
		{
			context.FatalError("Invalid configuration. No columns configured.");
		}

		// The query is lazy, so Any and Count each run the regex over the columns again. The
		// message gives the count and the offending ranges joined by commas.
		var invalidCellRange = options.Columns.Where(x => !ValidCellRange.IsMatch(x.Range)).Select(x => x.Range);
		
		if (invalidCellRange.Any())
		{
			context.FatalError(@$"Configuration has {invalidCellRange.Count()} invalid cell range/s,[{string.Join(',',invalidCellRange)}]");
		}
	}
	#endregion
}
