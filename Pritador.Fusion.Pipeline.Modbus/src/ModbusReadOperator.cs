/*
 * Reads the selected tags from a Modbus resource on each execution and emits them as one record
 * batch. InitializeAsync builds the read request once from the operator options. ExecuteAsync
 * schedules the read through the context, using the resource's IModbusClient trait, and routes the
 * outcome to the Success or ReadError selector.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Modbus.Traits;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Modbus
{
    public class ModbusReadOperator : ModbusPipelineOperator
    {
        private readonly ILogger<ModbusReadOperator> _logger;

        public ModbusReadOperator(ILogger<ModbusReadOperator> logger)
        {
            _logger = logger;
        }

        private ModbusReadRequest? Request { get; set; }
        private Guid ResourceId { get; set; } = Guid.Empty;


        public override async Task InitializeAsync(IPipelineOperatorContext context)
        {
            var options = context.Configuration<Options>();
            ResourceId = options.Resource;
            // Null Ids in the options become an empty array, which ExecuteAsync treats as nothing
            // to read.
            Request = new ModbusReadRequest
            {
                Ids = options.Ids ?? System.Array.Empty<Guid>()
            };
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {

            // Request is null if ExecuteAsync runs before InitializeAsync. In either case the
            // operator only warns and emits nothing.
            if (Request == null || !Request.Ids.Any())
            {
                context.Warning("There are no selected tags.");
                return;
            }

            await context.ScheduleAsync(async _ =>
                   {
                       // The client trait is looked up on each scheduled run rather than kept in a
                       // field.
                       var modbusClient = context.GetResourceTrait<IModbusClient>(ResourceId);
                       // The read sits outside the try, so the catch below covers only building
                       // and emitting the batch.
                       var result = await modbusClient.ReadAsync(Request, cancellationToken);
                       try
                       {
                           // All or nothing: a device fault or any single failed tag sends a null
                           // batch to ReadError instead of a partial batch.
                           if (result.DeviceIsOk && result.Results.All(c => c.IsOK))
                           {
                               var builder = new RecordBatch.Builder();
                               foreach (var item in result.Results)
                               {
                                   string name = item.ItemName;

                                   // Convert.ToBoolean turns a numeric or string value into a bool
                                   // before it is appended. Other types are appended as the client
                                   // returned them.
                                   if (item.ArrowType == ArrowTypeId.Boolean)
                                   {
                                       builder.AppendValue(Convert.ToBoolean(item.ObjectValue), name);
                                   }
                                   else
                                   {
                                       builder.AppendValue(item.ObjectValue, name);
                                   }
                               }

                               var resultBatch = builder.Build();
                               await context.EmitAsync(resultBatch, Selector.Success);
                           }
                           else
                           {
                               context.Error("One or more Modbus tags failed to read");
                               await context.EmitAsync((RecordBatch?)null, Selector.ReadError);
                           }
                       }
                       catch (Exception ex)
                       {
                           _logger.LogError(ex, "Got unexpected error executing modbus read operator.");
                           context.Error("Got unexpected error while executing");
                           await context.EmitAsync((RecordBatch?)null, Selector.ReadError);
                       }
                   });
        }
    }
}
