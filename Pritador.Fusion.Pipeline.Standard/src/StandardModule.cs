/*
 * Registers the module's contents with the host during module registration: pipeline operators
 * under string identifiers, resources and resource handlers under kind strings, virtual resource
 * handlers under fixed identifiers, and services in the dependency-injection container. The Module
 * attribute's first argument, "std", matches the prefix used by the operator identifiers and one
 * virtual handler. RegisterAsync is the only entry point and calls four private static helpers in
 * turn. Each helper only writes to the supplied registration context. The module instance keeps no
 * state of its own.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Standard.Csv;
using Pritador.Fusion.Pipeline.Standard.Expression;
using Pritador.Fusion.Pipeline.Standard.Ftp;
using Pritador.Fusion.Pipeline.Standard.Memory;
using Pritador.Fusion.Pipeline.Standard.Sms.Twilio;
using Pritador.Fusion.Pipeline.Standard.Map;
using Pritador.Fusion.Pipeline.Standard.ResourceHandlers;
using Pritador.Fusion.Pipeline.Standard.Smtp;
using Pritador.Fusion.Pipeline.Standard.Sort;
using Pritador.Fusion.Pipeline.Standard.WebService;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.Standard;

[Module("std", "Standard", "Standard module", "Pritador", "Pritador")]
public class StandardModule : BaseModule
{
    /// <summary>
    /// All registration is synchronous, so the method returns an already-completed task instead of
    /// awaiting anything.
    /// </summary>
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        RegisterPipelineOperators(context);
        RegisterResources(context);
        RegisterVirtualResources(context);
        RegisterServices(context);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call binds one identifier string to an operator type. Pipelines refer to these
    /// identifiers, so renaming one changes which operator a stored configuration resolves to.
    /// </summary>
    private static void RegisterPipelineOperators(IModuleRegistrationContext context)
    {
        context.RegisterPipelineOperator<AlertOperator>("std/alert");
        context.RegisterPipelineOperator<AverageOperator>("std/avg");
        context.RegisterPipelineOperator<ConditionOperator>("std/condition");
        context.RegisterPipelineOperator<ConcatOperator>("std/concat");
        context.RegisterPipelineOperator<CastOperator>("std/convert");
        context.RegisterPipelineOperator<FromCsvOperator>("std/csv/read");
        context.RegisterPipelineOperator<ToCsvOperator>("std/csv/encode");
        context.RegisterPipelineOperator<DashboardOutputOperator>("std/dashboard/output");
        context.RegisterPipelineOperator<DataSetOperator>("std/dataset");
        context.RegisterPipelineOperator<DateTimeExtractOperator>("std/datetime/extract");
        context.RegisterPipelineOperator<DateTimeParseOperator>("std/datetime/parse");
        context.RegisterPipelineOperator<BinaryDecodeOperator>("std/decode");
        context.RegisterPipelineOperator<EmailOperator>("std/email");
        context.RegisterPipelineOperator<BinaryEncodeOperator>("std/encode");
        context.RegisterPipelineOperator<ReadExcelOperator>("std/excel/read");
        context.RegisterPipelineOperator<WriteExcelOperator>("std/excel/write");
        context.RegisterPipelineOperator<ExpressionOperator>("std/expr");
        context.RegisterPipelineOperator<FilterOperator>("std/filter");
        context.RegisterPipelineOperator<ForEachOperator>("std/foreach");
        context.RegisterPipelineOperator<ForwardOperator>("std/forward");
        context.RegisterPipelineOperator<FtpServerOperator>("std/ftp/server");
        context.RegisterPipelineOperator<GroupByOperator>("std/groupby");
        context.RegisterPipelineOperator<HysteresisOperator>("std/hysteresis");
        context.RegisterPipelineOperator<JsonParseOperator>("std/json/parse");
        context.RegisterPipelineOperator<JoinOperator>("std/join");
        context.RegisterPipelineOperator<JsonOperator>("std/json");
        context.RegisterPipelineOperator<LiteralOperator>("std/literal");
        context.RegisterPipelineOperator<LogOperator>("std/log");
        context.RegisterPipelineOperator<MapOperator>("std/map");
        context.RegisterPipelineOperator<MemoryReadOperator>("std/memory/read");
        context.RegisterPipelineOperator<MemorySnapshotOperator>("std/memory/snapshot");
        context.RegisterPipelineOperator<MemoryWriteOperator>("std/memory/write");
        context.RegisterPipelineOperator<StartPipelineOperator>("std/pipeline/start");
        context.RegisterPipelineOperator<RandomOperator>("std/random");
        // The same HttpRequestOperator type is registered under two identifiers, "std/rest/get"
        // and "std/http", so both resolve to identical behaviour.
        context.RegisterPipelineOperator<HttpRequestOperator>("std/rest/get");
        context.RegisterPipelineOperator<HttpRequestOperator>("std/http");
        context.RegisterPipelineOperator<ScheduleOperator>("std/schedule");
        context.RegisterPipelineOperator<SelectOperator>("std/select");
        context.RegisterPipelineOperator<SimulateOperator>("std/simulate");
        context.RegisterPipelineOperator<SubsetOperator>("std/slice");
        context.RegisterPipelineOperator<SmsOperator>("std/sms");
        context.RegisterPipelineOperator<SortOperator>("std/sort");
        context.RegisterPipelineOperator<SumOperator>("std/sum");
        context.RegisterPipelineOperator<SwitchOperator>("std/switch");
        context.RegisterPipelineOperator<GetSystemHealthOperator>("std/system/health");
        context.RegisterPipelineOperator<TextParseOperator>("std/text/parse");
        context.RegisterPipelineOperator<TimerOperator>("std/timer");
        context.RegisterPipelineOperator<TimestampEnrichmentOperator>("std/timestamp");
        context.RegisterPipelineOperator<ToArrayOperator>("std/toarray");
        context.RegisterPipelineOperator<ToColumnOperator>("std/tocolumn");
        context.RegisterPipelineOperator<TriggerOperator>("std/trigger");
    }

    private static void RegisterResources(IModuleRegistrationContext context)
    {
        // The kind "webservice/rest" is used twice: once for a resource handler and once for a
        // resource type. The two are told apart by the registration method rather than by the
        // string.
        context.RegisterResourceHandler<ResourceHandlers.HttpServiceResourceHandler>("webservice/rest");
        context.RegisterResource<TwilioSmsClient>("sms/twilio");
        context.RegisterResource<HttpClientResource>("webservice/rest");
        context.RegisterResource<SmtpResource>("email/smtp");
    }

    private static void RegisterVirtualResources(IModuleRegistrationContext context)
    {
        // Virtual resource handlers are keyed by a fixed identifier string plus a name. The
        // identifier strings are used exactly as written here.
        context.RegisterVirtualResourceHandler<VirtualResourceHandler>("874ca096-fef8-4528-ab7f-090cd9a3ba25", "std");
        context.RegisterVirtualResourceHandler<JsonResourceHandler>("5473bba5-3276-4118-92f7-fa49ef988ed6", "std/json");
    }

    private static void RegisterServices(IModuleRegistrationContext context)
    {
        // Anything that resolves TimeProvider from the container receives the shared system clock.
        context.Services.AddSingleton(TimeProvider.System);
        // Two different HttpClient types are registered, which is why both names are fully
        // qualified. The WebService wrapper is transient, so each resolution creates a new
        // instance. The framework System.Net.Http.HttpClient is a singleton shared by everything
        // that resolves it.
        context.Services.AddTransient<WebService.HttpClient>();
        context.Services.AddSingleton<System.Net.Http.HttpClient>();
    }
}
