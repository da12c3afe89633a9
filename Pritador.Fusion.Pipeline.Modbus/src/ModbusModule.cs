/*
 * Registers the Modbus resource type and its handler with the host's module system, together with
 * the read and write pipeline operators.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;

namespace Pritador.Fusion.Pipeline.Modbus;

[Module("modbus", "Modbus", "Read and Write communication to Modbus TCP devices.",
    author: "Pritador", company: "Pritador")]
public class ModbusModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        // The handler and the resource share the "iiot/modbus" key; the operators are exposed as
        // "modbus/read" and "modbus/write".
        context.RegisterResourceHandler<ModbusResourceHandler>("iiot/modbus");
        context.RegisterPipelineOperator<ModbusReadOperator>("modbus/read");
        context.RegisterPipelineOperator<ModbusWriteOperator>("modbus/write");
        context.RegisterResource<ModbusResource>("iiot/modbus");
        return Task.CompletedTask;
    }
}
