/*
 * Modbus read and write contract, usable both as a resource trait and as an Orleans grain
 * extension; the handler reaches it both ways.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans.Runtime;

namespace Pritador.Fusion.Pipeline.Modbus.Traits;

public interface IModbusClient : IResourceTrait, IGrainExtension
{
    Task<ModbusReadWriteResult> ReadAsync(ModbusReadRequest readRequest, CancellationToken cancellationToken);
    Task<ModbusReadWriteResult> WriteAsync(ModbusWriteRequest writeRequest, CancellationToken cancellationToken);
}
