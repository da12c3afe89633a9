/*
 * Exposes a Modbus resource as four named commands: connection test, read, write and function
 * test. Read and write requests are checked for string lengths, turned into requests keyed by item
 * Id and sent through an IModbusClient. The ModbusReadWriteResult that comes back is mapped to
 * per-item results, with each value formatted as text. The function test validates its inputs,
 * builds consecutive item addresses from a start address and a count, and runs one timed read or
 * write. Validation failures return a failed response instead of throwing, and client exceptions
 * during a function test are logged and turned into failed results.
 */
using System.Diagnostics;
using Apache.Arrow.Types;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Modbus.Traits;
using Microsoft.Extensions.Logging;
using Orleans;

namespace Pritador.Fusion.Pipeline.Modbus;

public class ModbusResourceHandler : BaseResourceHandler
{
    private ILogger Logger { get; }

    /// <summary>
    /// Data types the function test accepts. Anything else is rejected before items are built,
    /// which keeps GenerateItems away from the ToSize cases that throw.
    /// </summary>
    private static readonly IReadOnlySet<ArrowTypeId> SupportedDataTypes = new HashSet<ArrowTypeId>
    {
        ArrowTypeId.String,
        ArrowTypeId.Boolean,
        ArrowTypeId.Int16,
        ArrowTypeId.Int32,
        ArrowTypeId.UInt16,
        ArrowTypeId.UInt32,
        ArrowTypeId.Float,
    };

    public ModbusResourceHandler(ILogger<ModbusResourceHandler> logger)
    {
        Logger = logger;

        // Each handler is registered under the command name its caller uses, and the request and
        // response types are fixed per name.
        RegisterCommand<TestConnectionRequest, TestConnectionResponse>("testConnection", TestConnectionAsync);
        RegisterCommand<ReadModbusRequest, ModbusResponse>("read", ReadAsync);
        RegisterCommand<WriteModbusRequest, ModbusResponse>("write", WriteAsync);
        RegisterCommand<ModbusFunctionTestRequest, ModbusFunctionTestResponse>("functionTest", FunctionTestCommandAsync);
    }

    /// <summary>
    /// Flattens the resource configuration into "section:key" strings and asks the IConnectable
    /// trait to test them. A missing configuration, connection or options block fails at once
    /// without contacting the device.
    /// </summary>
    private async Task<TestConnectionResponse> TestConnectionAsync(IResourceCommandContext context, TestConnectionRequest request, CancellationToken cancellationToken)
    {
        var config = request.ResourceConfig;

        if (config?.Options is null || config.Connection is null)
        {
            return new TestConnectionResponse
            {
                Success = false,
                Errors = new[] { "Invalid configuration" },
            };
        }

        var connectable = context.GetResourceTrait<IConnectable>();

        var dict = new Dictionary<string, string>
        {
            {"connection:routePath", config.Connection.RoutePath},
            {"connection:port", config.Connection.Port.ToString()},
            {"connection:unitId", config.Connection.UnitId.ToString()},
            {"connection:timeoutConnectMilliseconds", config.Connection.TimeoutTransactionMilliseconds.ToString()},
            {"connection:timeoutTransactionMilliseconds", config.Connection.TimeoutTransactionMilliseconds.ToString()},
            {"options:addressingMode", config.Options.AddressingMode.ToString()},
            {"options:isZeroBased", config.Options.IsZeroBased.ToString()},
            {"options:registerWriteFunction", config.Options.RegisterWriteFunction.ToString()},
            {"options:coilWriteFunction", config.Options.CoilWriteFunction.ToString()},
            {"options:wordSwapFloat", config.Options.WordSwapFloat.ToString()},
            {"options:wordSwapInt", config.Options.WordSwapInt.ToString()},
        };

        var result = await connectable.TestConnectionAsync(dict, cancellationToken);

        // Error objects are reduced to their messages, and a null error list becomes an empty
        // array, so Errors is never null in either return.
        return new TestConnectionResponse { Success = result.Success, Errors = result.Errors?.Select(x => x.Message).ToArray() ?? Array.Empty<string>() };
    }
        

    /// <summary>
    /// Rejects the whole batch if any string item lacks a length. Otherwise it sends every item to
    /// the resource grain, addressed by the resource Id and used through its IModbusClient
    /// extension.
    /// </summary>
    private async Task<ModbusResponse> ReadAsync(IResourceCommandContext context, ReadModbusRequest request, CancellationToken cancellationToken)
    {
        if (request.Items.Any(x => !CheckStringLengthRule(x)))
        {
            return new ModbusResponse
            {
                ErrorMessage = "String length must be set for string tags.",
                Results = Array.Empty<ModbusItemResult>(),
                Success = false
            };
        }
        var modbusClient = context.GrainFactory
            .GetGrain<IResourceGrain>(context.Resource.Id)
            .AsReference<IModbusClient>();

        // Schema is keyed by item Id, so ToDictionary throws if two items share an Id.
        var readRequest = new ModbusReadRequest
        {
            Ids = request.Items.Select(x => x.Id).ToArray(),
            Schema = request.Items.ToDictionary(x => x.Id, x => x),
        };
        var response = await modbusClient.ReadAsync(readRequest, cancellationToken);

        return ToResponse(response);
    }

    /// <summary>
    /// Applies the same string-length gate as ReadAsync, but takes the client from the resource
    /// trait, and each item carries the value to write.
    /// </summary>
    private async Task<ModbusResponse> WriteAsync(IResourceCommandContext context, WriteModbusRequest request, CancellationToken cancellationToken)
    {
        if (request.Items.Any(x => !CheckStringLengthRule(x)))
        {
            return new ModbusResponse
            {
                ErrorMessage = "String length must be set for string tags.",
                Results = Array.Empty<ModbusItemResult>(),
                Success = false
            };
        }
        var modbusClient = context.GetResourceTrait<IModbusClient>();

        // Ids and Values are parallel arrays: the value at index i belongs to the item at index i,
        // and LookupById resolves each target through Schema.
        var writeRequest = new ModbusWriteRequest
        {
            Ids = request.Items.Select(x => x.Id).ToArray(),
            Values = request.Items.Select(x => x.Value).ToArray(),
            ResolutionStrategy = ResolutionStrategy.LookupById,
            Schema = request.Items.ToDictionary(x => x.Id, x => new ModbusItem(x)),
        };
        var response = await modbusClient.WriteAsync(writeRequest, cancellationToken);

        return ToResponse(response);
    }

    /// <summary>
    /// Maps a client result to the command response, taking overall success from DeviceIsOk rather
    /// than from the individual items.
    /// </summary>
    private static ModbusResponse ToResponse(ModbusReadWriteResult result)
    {
        // ErrorMessage is the first item's message, or empty when there are no items or that
        // message is null. An item without a name falls back to its address, then to an empty
        // string.
        return new ModbusResponse
        {
            Success = result.DeviceIsOk,
            ErrorMessage = result.Results.Select(x => x.ErrorMessage).Distinct().FirstOrDefault() ?? string.Empty,
            Results = result.Results.Select(x =>
            {
                var type = x.ArrowType;
                return new ModbusItemResult
                {
                    Id = x.ItemId,
                    Name = x.ItemName ?? x.Address ?? string.Empty,
                    Value = FormatValue(type, x.ObjectValue),
                    Address = x.Address ?? string.Empty,
                    DataType = type,
                    Length = x.Length,
                    Success = x.IsOK,
                    ErrorMessage = x.ErrorMessage,
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds the items for a function test, one per register span starting at request.Address. A
    /// span is the data size in bytes halved, with string character counts rounded up to even.
    /// StringLength 5 gives 6 bytes, so 3 registers, and three items from address 100 sit at 100,
    /// 103 and 106. An Int32 gives 4 bytes, so 2 registers, placing items at 100, 102 and 104.
    /// </summary>
    private static ModbusItem[] GenerateItems(ModbusFunctionTestRequest request)
    {
        int dataSize;
        if (request.DataType == ArrowTypeId.String)
        {
            // FunctionTestCommandAsync rejects a missing StringLength before calling here.
            if (request.StringLength is null)
            {
                throw new ArgumentNullException("String length must be set for string tags");
            }
            var characterCount = request.StringLength.GetValueOrDefault();
            // Adds 1 only for odd counts, since each register holds two bytes: 5 becomes 6, while
            // 4 stays 4.
            dataSize = characterCount + (characterCount & 1); 
        }
        else
        {
            // ToSize throws for types outside its table, which the SupportedDataTypes check keeps
            // from arriving here.
            dataSize = (int)request.DataType.ToSize();
        }

        dataSize = dataSize / 2;
        var startAddress = request.Address;
        // Item Length carries the character count for strings and 0 for every other type, and
        // CheckStringLengthRule treats only a null string length as invalid.
        var stringLength = request.DataType == ArrowTypeId.String 
            ? request.StringLength ?? -1 
            : 0;

        // Functions that act on a single point produce exactly one item, whatever request.Length
        // is.
        var length = request.Function.IsMultipleRegisterFunction() ? request.Length : 1;

        return Enumerable.Range(0, length).Select(index =>
        {
            // For coil functions the step is 1, so consecutive items address consecutive coils:
            // WriteMultipleCoils from 100 with Length 3 gives 100, 101 and 102.
            var isSingle = request.Function == ModbusFunction.WriteSingleCoil || // doesn't matter
                           request.Function == ModbusFunction.ReadCoil ||
                           request.Function == ModbusFunction.WriteMultipleCoils; // needs to be 1 so the addresses increment by 1
            // The captured dataSize is reassigned here, but isSingle is the same for every index,
            // so each item gets the same step.
            dataSize = isSingle ? 1 : dataSize;
            var offsetAddress = index * dataSize + startAddress;
            var address = offsetAddress.ToString();

            // Each item gets a fresh Guid, which becomes its key in request schemas, and its
            // decimal address string is also its name.
            return new ModbusItem
            {
                Address = address,
                Length = stringLength,
                DataType = request.DataType,
                Id = Guid.NewGuid(),
                Name = address,
            };
        }).ToArray();
    }

    /// <summary>
    /// Validates the request in order and stops at the first failure with a BadResponse. It then
    /// performs one read or write of the generated items and reports elapsed time, a timestamp, the
    /// protocol and the status.
    /// </summary>
    private async Task<ModbusFunctionTestResponse> FunctionTestCommandAsync(IResourceCommandContext context, ModbusFunctionTestRequest request, CancellationToken token)
    {
        // Computed before validation, so an undefined ModbusFunction value throws here instead of
        // returning a BadResponse.
        var isRead = request.Function.IsReadFunction();

        if (request.Length < 1)
        {
            return BadResponse("Invalid Length");
        }
        if (request.Address < 0)
        {
            return BadResponse("Invalid Address");
        }
        if (!SupportedDataTypes.Contains(request.DataType))
        {
            return BadResponse($"Data type '{request.DataType}' is not supported.");
        }
        if (request.DataType == ArrowTypeId.String && (request.StringLength is null || request.StringLength < 1))
        {
            return BadResponse("String length must be greater than zero.");
        }
        if (!isRead)
        {
            // string.IsNullOrEmpty also covers null, so an empty value is rejected the same way as
            // a missing one.
            if (request.Value is null || string.IsNullOrEmpty(request.Value))
            {
                return BadResponse("Value cannot be null when writing.");
            }
            // String values are sent as they are. Numeric values must parse as their declared
            // type, while Boolean has no parse check here.
            if (request.DataType != ArrowTypeId.String)
            {
                ModbusFunctionTestResponse? response = null;

                // Acts only when dataType matches the request's type, so at most one of the calls
                // below can set response. For example, Int16 with value "70000" fails
                // short.TryParse and yields a BadResponse.
                void TryParse(ModbusFunctionTestRequest req, ArrowTypeId dataType, Func<string, bool> tryParse)
                {
                    if (dataType != req.DataType || tryParse(req.Value))
                    {
                        return;
                    }
                    response = BadResponse($"Value '{req.Value}' could not be parsed as '{req.DataType}'");
                }

                TryParse(request, ArrowTypeId.Int16, s => short.TryParse(s, out _));
                TryParse(request, ArrowTypeId.Int32, s => int.TryParse(s, out _));
                TryParse(request, ArrowTypeId.UInt16, s => ushort.TryParse(s, out _));
                TryParse(request, ArrowTypeId.UInt32, s => uint.TryParse(s, out _));
                // float.TryParse uses the current culture, so the accepted decimal separator
                // depends on the host settings.
                TryParse(request, ArrowTypeId.Float, s => float.TryParse(s, out _));

                if (response is not null)
                {
                    return response;
                }
            }
        }

        var resourceConfig = context.Resource.Configuration.GetConfiguration<ModbusResourceConfiguration>();
        // Writes 0 into the loaded options for the single variant and 1 for the multiple variant
        // of the register or coil write function.
        if (request.Function is ModbusFunction.WriteSingleHoldingRegister or ModbusFunction.WriteMultipleHoldingRegisters)
        {
            resourceConfig.Options.RegisterWriteFunction = request.Function == ModbusFunction.WriteSingleHoldingRegister ? 0 : 1;
        }

        if (request.Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteMultipleCoils)
        {
            resourceConfig.Options.CoilWriteFunction = request.Function == ModbusFunction.WriteSingleCoil ? 0 : 1;
        }

        var items = GenerateItems(request);

        // Items inherit StringLength from the request, which was already checked, so this gate
        // repeats the read and write command rule on the generated items.
        if (items.Any(x => !CheckStringLengthRule(x)))
        {
            return BadResponse("Operations involving string must include a string length.");
        }

        var modbusClient = context.GetResourceTrait<IModbusClient>();

        // The stopwatch starts before the request is built and stops after the client returns or
        // its exception is handled, so the reported time includes both.
        var stopWatch = Stopwatch.StartNew();
        ModbusReadWriteResult? result = null;
        
        
        if (isRead)
        {
            var readRequest = new ModbusReadRequest
            {
                Ids = items.Select(x => x.Id).ToArray(),
                Schema = items.ToDictionary(x => x.Id, x => x),
            };
            try
            {
                result = await modbusClient.ReadAsync(readRequest, token);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Got unexpected error in modbus read function test");
                // A client call that throws still yields a response: the device is marked not OK,
                // and each generated item gets a failed result with the same message.
                result = new ModbusReadWriteResult
                {
                    DeviceIsOk = false,
                    ErrorMessage = "Encountered exception while reading",
                    Results = items.Select(x => new ModbusReadWriteResult.Result(null, x, false, "Unexpected error"))
                        .ToArray()
                };
            }

            stopWatch.Stop();
        }
        else
        {
            // Holds request.Length copies of the one value, matched to Ids by index.
            var values = Enumerable.Repeat(request.Value, request.Length);
            var writeRequest = new ModbusWriteRequest
            {
                Ids = items.Select(x => x.Id).ToArray(),
                Values = values.ToArray(),
                ResolutionStrategy = ResolutionStrategy.LookupById,
                Schema = items.ToDictionary(x => x.Id, x => x),
            };
            try
            {
                result = await modbusClient.WriteAsync(writeRequest, token);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Got unexpected error in modbus write function test");
                result = new ModbusReadWriteResult
                {
                    DeviceIsOk = false,
                    ErrorMessage = "Encountered exception while writing",
                    Results = items.Select(x => new ModbusReadWriteResult.Result(null, x, false, "Unexpected error"))
                        .ToArray()
                };
            }
            stopWatch.Stop();
        }


        // IsOk reflects only DeviceIsOk. Per-item outcomes are in TagResults, and Status shows the
        // result's ErrorMessage or an empty string.
        return new ModbusFunctionTestResponse
        {
            IsOk = result.DeviceIsOk,
            Results = new ModbusFunctionTestResponse.ResultItem[]
            {
                new("Transaction Time", $"{stopWatch.ElapsedMilliseconds}ms"),
                new("Transaction Timestamp", $"{DateTimeOffset.Now}"),
                new("Protocol", "TCP"),
                new("Status", result.ErrorMessage ?? string.Empty),
            },
            TagResults = CreateTagResults(result.Results)
        };
    }

    /// <summary>
    /// Works like the item mapping in ToResponse, but skips null entries and passes Name and
    /// Address through without fallbacks.
    /// </summary>
    private static ModbusItemResult[] CreateTagResults(IEnumerable<ModbusReadWriteResult.Result> results)
        =>
            results.Where(x => x != null)
                .Select(value => new ModbusItemResult
                {
                    Address = value.Address,
                    Value = FormatValue(value.ArrowType, value.ObjectValue),
                    DataType = value.ArrowType,
                    ErrorMessage = value.ErrorMessage,
                    Name = value.ItemName,
                    Id = value.ItemId,
                    Success = value.IsOK,
                    Length = value.Length,
                })
                .ToArray();

    /// <summary>
    /// Only string items are constrained, and they need a non-null Length. Every other type passes
    /// whatever its Length is.
    /// </summary>
    private static bool CheckStringLengthRule(ModbusItem item)
    {
        if (item.DataType == ArrowTypeId.String)
        {
            if (item.Length is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Renders a value as text for responses, and null gives an empty string.
    /// </summary>
    private static string FormatValue(ArrowTypeId dataType, object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        switch (dataType)
        {
            case ArrowTypeId.Boolean:
                return Convert.ToBoolean(value).ToString();
            
            case ArrowTypeId.UInt8:
            case ArrowTypeId.Int8:
            case ArrowTypeId.Int16:
            case ArrowTypeId.UInt16:
            case ArrowTypeId.Int32:
            case ArrowTypeId.UInt32:
            case ArrowTypeId.Int64:
                // All integer kinds up to Int64 go through Int64, which holds every value of the
                // narrower types, including UInt32, so 4294967295 prints unchanged.
                return Convert.ToInt64(value).ToString();
            
            case ArrowTypeId.UInt64:
                // UInt64 is handled separately because its values above Int64.MaxValue would
                // overflow Convert.ToInt64.
                return Convert.ToUInt64(value).ToString();
            
            default:
                // Float and String fall back to the value's own ToString.
                return value.ToString() ?? string.Empty;
        }
    }

    internal static ModbusFunctionTestResponse.ResultItem BadResponseStatusMessage(string statusMessage) =>
        new ModbusFunctionTestResponse.ResultItem("Status", statusMessage);

    /// <summary>
    /// A failed function-test response carrying only a Status line with the message; TagResults is
    /// left unset.
    /// </summary>
    internal static ModbusFunctionTestResponse BadResponse(string errorMessage) => new()
    {
        IsOk = false,
        Results = new ModbusFunctionTestResponse.ResultItem[]
        {
            BadResponseStatusMessage(errorMessage),
        }
    };
}
