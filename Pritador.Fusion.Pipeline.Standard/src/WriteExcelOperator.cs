/*
 * Turns a record batch into an Excel workbook with ClosedXML and emits the file bytes. The batch
 * becomes a DataTable on one worksheet, which is named from the options or "Data" when the name is
 * blank. The workbook is saved to memory, and a one-row batch with a non-nullable binary "Content"
 * column is emitted on Success. An empty batch or any exception sends the input to Error.
 */
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace Pritador.Fusion.Pipeline.Standard;

public class WriteExcelOperator : BasePipelineOperator
{
    public class Options
    {
        public string WorksheetName { get; set; }

        public Options()
        {
            WorksheetName = string.Empty;
        }
    }

    public enum Selector
    {
        Success,
        Error
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, Apache.Arrow.RecordBatch data, CancellationToken cancellationToken)
    {
        try
        {
            if (data.IsEmpty())
            {
                context.Error(PipelineConstants.EmptyDatasetMessage);
                await context.EmitAsync(data, Selector.Error);
                return;
            }
            var options = context.Configuration<Options>();
            var worksheetName = string.IsNullOrEmpty(options?.WorksheetName) ? "Data" : options.WorksheetName;

            var dt = data.ToDataTable(worksheetName);

            var workbook = new XLWorkbook();
            workbook.Worksheets.Add(dt, worksheetName);

            byte[] bytes;
            using(var stream = new MemoryStream())
            {
                // Formula evaluation and package validation are turned off for the in-memory save.
                workbook.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = false, ValidatePackage = false });
                bytes = stream.ToArray();

                var builder = new Apache.Arrow.RecordBatch.Builder()
                    .Append("Content", false, x => x.Binary(b => b.Append(bytes.AsSpan())));

                var result = builder.Build();
                await context.EmitAsync(result, Selector.Success);
            }
        }
        catch (Exception ex)
        {
            context.Error(ex, ex.Message);
            await context.EmitAsync(data, Selector.Error);
        }
    }
}
