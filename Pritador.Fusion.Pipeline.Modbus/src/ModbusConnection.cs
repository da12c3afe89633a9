/*
 * Wraps one library Device on a shared Channel and performs batched reads and writes for a list of
 * tag definitions. Each call converts the definitions into pooled library items, decoding each
 * numeric Modicon-style address into a register type and offset. It then runs the device transfer
 * and turns the per-item library results into ModbusReadWriteResult entries, with values
 * normalized to the tag's Arrow type. Channel errors, device error responses and other exceptions
 * during the transfer are caught and reported through DeviceIsOk and ErrorMessage rather than
 * thrown. The device is added to the channel in the constructor and removed in Dispose.
 */
using System.Buffers;
using Apache.Arrow.Types;
using Microsoft.Extensions.Logging;
using AutomatedSolutions.ASCommStd.MB.Client;
using AutomatedSolutions.ASCommStd.MB.Client.Net;
using System;

namespace Pritador.Fusion.Pipeline.Modbus;

public class ModbusConnection : IDisposable
{
    #region Settings

    private Channel Channel { get; }
    
    private Device Device { get; }

    private ILogger Logger { get; }

    private ModbusResourceConfiguration Configuration { get; }
    private ArrayPool<AutomatedSolutions.ASCommStd.Item> ItemArrayPool { get; }

    /// <summary>
    /// Modicon 5-digit addresses use one type digit plus four offset digits, e.g. 40001; otherwise
    /// GetItems assumes the 6-digit form, e.g. 400001.
    /// </summary>
    private bool Is5Digit => Configuration.Options.AddressingMode == AddressingMode.Modicon5Digit;
    #endregion
    public ModbusConnection(Device device,
        Channel channelReference,
        ModbusResourceConfiguration configuration,
        ArrayPool<AutomatedSolutions.ASCommStd.Item> itemArrayPool,
        ILogger<ModbusConnection> logger)
    {
        Configuration = configuration ?? throw new ArgumentException(nameof(configuration));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Channel = channelReference ?? throw new ArgumentNullException(nameof(channelReference));
        Device = device ?? throw new ArgumentNullException(nameof(device));
        ItemArrayPool = itemArrayPool;
        // The device stays part of the channel for the connection's whole lifetime; Dispose undoes
        // this.
        Channel.Devices.Add(Device);
    }

    #region R/W

    private AutomatedSolutions.ASCommStd.Item[] GetItems(IReadOnlyList<ModbusItem> modbusItems)
    {
        // The rented array may be longer than the count, so callers bound it with an ArraySegment.
        // Slots hold reused item instances, so every field set below is overwritten on each call.
        var items = ItemArrayPool.Rent(modbusItems.Count);
        for (int i = 0; i < modbusItems.Count; i++)
        {
            var def = modbusItems[i];
            var item = (AutomatedSolutions.ASCommStd.MB.Client.Item) (items[i] ??= new AutomatedSolutions.ASCommStd.MB.Client.Item());
            // Address must be a decimal integer string, because int.Parse throws otherwise. The
            // offset is 0 in 5-digit mode and 1 in 6-digit mode.
            var address = GetModbusAddress(int.Parse(def.Address), Is5Digit ? 0 : 1);
            item.Label = Guid.NewGuid().ToString();
            item.HWTagName = address.Item2.ToString();
            // One element per item, so each tag is a single value.
            item.Elements = 1;
            item.HWTagType = address.Item1;
            item.HWDataType = def.DataType.ToAscomm();
            // String tags must carry a length, which is copied into StringLength; a missing one
            // throws before any I/O happens.
            if (def.DataType == ArrowTypeId.String)
            {
                if (def.Length == null)
                    throw new NullReferenceException("String tags must specify a string length");
                item.StringLength = def.Length.Value;
            }
        }

        return items;
    }

    /// <summary>
    /// Splits addr by a power of ten: the leading digit gives the register type and the remainder
    /// gives the offset. With offset 0 the divisor is 10^4, so 40001 gives (HoldingRegister, 1).
    /// With offset 1 it is 10^5, so 300012 gives (InputRegister, 12). A leading digit of 2, or one
    /// above 4, throws ArgumentOutOfRangeException.
    /// </summary>
    private (TagType, int)  GetModbusAddress(int addr, int offset = 0)
    {
        int divisor = (int)Math.Pow(10, 5 + offset - 1);
        var div = addr / divisor;
        int rem = addr % divisor;
        var type = div switch
        {
            0 => TagType.Coil,
            1 => TagType.Input,
            3 => TagType.InputRegister,
            4 => TagType.HoldingRegister,
            _ => throw new ArgumentOutOfRangeException()
        };
        return (type, rem);
    }

    public async Task<ModbusReadWriteResult> WriteAsync(IReadOnlyList<ModbusItem> itemDefinitions,
        IReadOnlyList<object> values)
    {
        var items = GetItems(itemDefinitions);
        // Creates one Result per definition and passes them to the device call, so status can be
        // reported per item.
        var results = Enumerable.Range(0, itemDefinitions.Count).Select(x => new AutomatedSolutions.ASCommStd.Result()).ToList();
        var valueArray = values.ToArray();
        var isOk = false;
        var errorMessage = string.Empty;
        try
        {
            // Only the first Count items of the rented array are sent.
            await Device.WriteAsync(new ArraySegment<AutomatedSolutions.ASCommStd.Item>(items, 0, itemDefinitions.Count), valueArray, results); 
            isOk = true;
        }
        catch (AutomatedSolutions.ASCommStd.ChannelException ce)
        {
            Logger.LogError(ce, "Got error writing modbus tag/s");
            errorMessage = "Modbus server failed to respond";
        }
        catch (AutomatedSolutions.ASCommStd.DeviceException de)
        {
            // A DeviceException means the device answered, so it counts as reachable even though
            // the operation failed.
            isOk = true;
            Logger.LogError(de, "Got error writing modbus tags");
            errorMessage = "Modbus server responded with an error";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Got error writing modbus tag/s");
            errorMessage = "Got unexpected write error";
        }

        // Zip stops at the shortest sequence, so extra slots in the rented array are ignored. Each
        // result echoes the written value normalized to the tag's type, not a value read back from
        // the device.
        var writeResults = items.Zip(results, itemDefinitions).Select((x, index) =>
                {
                    var (item, result, def) = x;
                    var err = result.EvArgs?.Message ?? string.Empty;

                    return new ModbusReadWriteResult.Result(NormalizeValue(def, valueArray[index]), def, result.IsOK, err);
                })
            .ToArray();
        return new ModbusReadWriteResult() { DeviceIsOk = isOk, ErrorMessage = errorMessage, Results = writeResults};
    }

    public async Task<ModbusReadWriteResult>  ReadAsync(IReadOnlyList<ModbusItem> itemDefinitions)
    {
        var items = GetItems(itemDefinitions);
        var results = Enumerable.Range(0, itemDefinitions.Count).Select(x => new AutomatedSolutions.ASCommStd.Result()).ToList();
        var isOk = false;
        var errorMessage = string.Empty;
        try
        {
            var segment = new ArraySegment<AutomatedSolutions.ASCommStd.Item>(items, 0, itemDefinitions.Count);
            await Device.ReadAsync(segment, results);
            isOk = true;
        }
        catch (AutomatedSolutions.ASCommStd.ChannelException ce)
        {
            Logger.LogError(ce, "Got error reading modbus tags");
            errorMessage = "Modbus device failed to respond";
        }
        catch (AutomatedSolutions.ASCommStd.DeviceException de)
        {
            // Same reachability rule as the write path: the device responded, only with an error.
            isOk = true;
            Logger.LogError(de, "Got error reading Modbus tags");
            errorMessage = "Modbus device responded with an error";
        }
        catch (ArgumentException)
        {
            errorMessage = "Invalid tag address";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Got error reading Modbus tags");
            errorMessage = "Unexpected read error";
        }
        finally
        {
            ItemArrayPool.Return(items);
        }

        var readResults = items.Zip(results, itemDefinitions).Select(x =>
        {
            var (item, result, def) = x;
            // Falls back to the call-wide message when the library gave none for this item; e.g.
            // after a ChannelException every item reports "Modbus device failed to respond".
            var err = result.EvArgs?.Message ?? errorMessage ?? string.Empty;
            // Each item has one element, so only index 0 is read; failed items get a null value.
            var value = result.IsOK ? NormalizeValue(def, ((object[])item.Values)[0]) : null;
            // A null value with no message is reported as failed with a fixed message. This covers
            // a failed item without a library message and an OK item whose value was null or
            // failed conversion.
            if(value == null && string.IsNullOrEmpty(err))
                return new ModbusReadWriteResult.Result(value, def, false, "Value not found or cannot be read at this time");


            // Success requires both the library's OK flag and an empty message.
            return new ModbusReadWriteResult.Result(value, def, result.IsOK && string.IsNullOrEmpty(err), err);
        }).ToArray();
        return new ModbusReadWriteResult() { DeviceIsOk = isOk, ErrorMessage = errorMessage, Results = readResults };
    }

    /// <summary>
    /// Converts the raw library value to the CLR type matching the tag's Arrow type, trimming NUL
    /// padding from strings. Invalid cast, format or overflow failures yield null. An unsupported
    /// data type throws NotImplementedException instead.
    /// </summary>
    private static object? NormalizeValue(ModbusItem item, object? value)
    {
        if (value == null)
            return null;
        try
        {
            return item.DataType switch
            {
                ArrowTypeId.UInt16 => Convert.ToUInt16(value),
                ArrowTypeId.UInt32 => Convert.ToUInt32(value),
                ArrowTypeId.Int16 => Convert.ToInt16(value),
                ArrowTypeId.Int32 => Convert.ToInt32(value),
                ArrowTypeId.Float => Convert.ToSingle(value),
                ArrowTypeId.String =>
                    (Convert.ToString(value) ?? string.Empty).Trim('\0'),
                ArrowTypeId.Boolean => Convert.ToBoolean(value),
                _ => throw new NotImplementedException($"Did not expect tag type '{item.DataType}'")
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    #endregion

    public void Dispose()
    {
        try
        {
            // Errors while removing the device are logged and swallowed, so disposal does not
            // throw.
            Channel.Devices.Remove(Device);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Got error while disposing modbus client");
        }
    }
}
