/*
 * Modbus resource that owns one long-lived ModbusClient and exposes it to pipelines through the
 * IModbusClient and IConnectable traits. InitializeAsync registers the traits, ConfigureAsync
 * applies the resource configuration to that shared client, and ReadAsync and WriteAsync delegate
 * to it. TestConnectionAsync uses a separate temporary client instead, so a test leaves the shared
 * client's configuration untouched.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Modbus.Traits;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Modbus
{
    public class ModbusResource : IResource, IModbusClient, IConnectable
    {
        private readonly ILoggerFactory _loggerFactory;

        public ModbusResource(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            ModbusClient = new ModbusClient(_loggerFactory);
        }

        private ModbusClient ModbusClient { get; }

        public Task InitializeAsync(IResourceContext context)
        {
            context.RegisterTrait<IConnectable>();
            context.RegisterTrait<IModbusClient>();
            return Task.CompletedTask;
        }

        public async Task ConfigureAsync(IResourceContext context)
        {
            var cfg = context.Resource.Configuration.GetConfiguration<ModbusResourceConfiguration>();
            // A resource with no stored configuration still has its client configured, using
            // default connection and option objects and no tags or groups.
            if (cfg == null)
            {
                cfg = new ModbusResourceConfiguration()
                {
                    Connection = new ModbusConnectionOptions(),
                    Options = new ModbusOptions(),
                    Tags = Array.Empty<ModbusItem>(),
                    Groups = Array.Empty<ModbusItemGroup>()
                };
            }

            await ModbusClient.ConfigureAsync(cfg, CancellationToken.None);
        }

        [Licensable]
        public async Task<ModbusReadWriteResult> ReadAsync(ModbusReadRequest readRequest, CancellationToken cancellationToken)
        {
            return await ModbusClient.ReadItemsAsync(readRequest, cancellationToken);
        }

        [Licensable]
        public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
        {
            var cfg = configuration.GetConfiguration<ModbusResourceConfiguration>();
            // The using declaration disposes the temporary client when the method returns, whether
            // or not the read succeeds.
            using var modbusClient = new ModbusClient(_loggerFactory);
            await modbusClient.ConfigureAsync(cfg, cancellationToken);

            // The probe reads the first holding register in Modicon notation, using the five- or
            // six-digit form that the addressing mode selects.
            var addr = cfg.Options.AddressingMode == AddressingMode.Modicon5Digit
                ? "40001"
                : "400001";
            // The probe item gets a fresh Guid, and the one-entry Schema below is its only
            // definition.
            var item = new ModbusItem { Id = Guid.NewGuid(), Address = addr, DataType = Apache.Arrow.Types.ArrowTypeId.Int16 };

            var result = await modbusClient.ReadItemsAsync(new ModbusReadRequest
            {
                Ids = new[] { item.Id },
                Schema = new Dictionary<Guid, ModbusItem>
                {
                     [item.Id] = item
                }
            }, cancellationToken);

            // Any device or tag failure fails the test, and the device-level ErrorMessage becomes
            // the single reported error.
            var success = result.DeviceIsOk && result.Results.All(x => x.IsOK);
            return new TestConnectionResult()
            {
                Success = success,
                Errors = success ? Array.Empty<ApiError>() : new[] { new ApiErrorBuilder().Code("00000").Message(result.ErrorMessage).Build() }
            };
        }

        [Licensable]
        public async Task<ModbusReadWriteResult> WriteAsync(ModbusWriteRequest writeRequest, CancellationToken cancellationToken)
        {
            return await ModbusClient.WriteAsync(writeRequest, cancellationToken);
        }


        public void Dispose()
        {
            ModbusClient.Dispose();
        }

        /// <summary>
        /// Disposal is synchronous underneath, so the returned ValueTask is already complete.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
