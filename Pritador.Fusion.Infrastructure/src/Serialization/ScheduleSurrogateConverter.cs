/*
 * Lets Orleans serialize a Schedule by swapping it for a surrogate that carries the schedule as
 * UTF-8 JSON bytes, and rebuilding it from those bytes.
 */
using Pritador.Scheduling.Models;

using Orleans;

using System.Text.Json;

namespace Pritador.Fusion.Infrastructure.Serialization;


[RegisterConverter]
public sealed class ScheduleSurrogateConverter : IConverter<Schedule, ScheduleSurrogate>
{
    public Schedule ConvertFromSurrogate(in ScheduleSurrogate surrogate)
    {
        return JsonSerializer.Deserialize<Schedule>(surrogate.Content)!;
    }

    public ScheduleSurrogate ConvertToSurrogate(in Schedule value)
    {
        // Both directions use default System.Text.Json options, which keeps the round trip
        // symmetric.
        var result = JsonSerializer.SerializeToUtf8Bytes(value);
        return new ScheduleSurrogate
        {
            Content = result
        };
    }
}
