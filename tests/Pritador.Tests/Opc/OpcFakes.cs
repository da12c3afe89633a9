using System.Reflection;
using Apache.Arrow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Tests.Infrastructure;

namespace Pritador.Tests.Opc;

/// <summary>
/// The grain side of a resource, cut down to what an "opc/ua/client" resource and its operators ask
/// of it: the resource record, its traits (the resource object itself), the operator's flat
/// configuration, and what the operator emits and logs.
/// </summary>
public class OpcGrainContext : DispatchProxy
{
    public Resource Resource { get; private set; } = null!;
    public object ResourceObject { get; private set; } = null!;
    public IDictionary<string, string> Configuration { get; private set; } = new Dictionary<string, string>();
    public List<(RecordBatch? Batch, int Selector)> Emitted { get; } = [];
    public LogOnlyContext Log { get; private set; } = null!;

    public static T Create<T>(Resource resource, object resourceObject, IDictionary<string, string>? configuration = null)
    {
        var proxy = DispatchProxy.Create<T, OpcGrainContext>()!;
        var context = (OpcGrainContext)(object)proxy;
        context.Resource = resource;
        context.ResourceObject = resourceObject;
        context.Configuration = configuration ?? context.Configuration;
        context.Log = LogOnlyContext.Create().Log;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
    {
        "get_Resource" => Resource,
        "get_Log" => Log,
        // As the resource grain does: the resource object itself is installed as each trait.
        "RegisterTrait" => targetMethod.GetGenericArguments()[0].IsInstanceOfType(ResourceObject)
            ? null
            : throw new InvalidCastException(targetMethod.GetGenericArguments()[0].Name),
        "GetResourceTrait" => ResourceObject,
        "GetResourceAsync" => Task.FromResult<Resource?>(Resource),
        "Configuration" => new ConfigurationBuilder().AddInMemoryCollection(Configuration!).Build()
            .Get(targetMethod.ReturnType) ?? Activator.CreateInstance(targetMethod.ReturnType),
        "ScheduleAsync" => ((Func<IPipelineScheduleContext, Task>)args![0]!)(null!),
        "EmitAsync" => Emit((RecordBatch?)args![0], Convert.ToInt32(args[1])),
        _ => throw new NotSupportedException(targetMethod.Name),
    };

    private Task Emit(RecordBatch? batch, int selector)
    {
        Emitted.Add((batch, selector));
        return Task.CompletedTask;
    }

    public IEnumerable<string> Messages(LogLevel level) => Log.Messages.Where(x => x.Level == level).Select(x => x.Text);
}
