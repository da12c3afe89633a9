/*
 * Registers the module's pipeline operators, resource handlers and resources with the host under
 * string keys. RegisterAsync does all its work synchronously and returns a completed task. The
 * three PLC vendor keys map to the same handler type and the same resource type, so the key does
 * not choose a different class.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

[Module(
    "iiot",
    "Industrial Automation",
    description: "Provides functionality to control, log data, and otherwise interact with Industrial IoT (IIoT) devices such as sensors, robots, programmable logic controllers (PLC), human-machine interfaces (HMI), OPC twins, and industrial automation equipment.",
    author: "Pritador",
    company: "Pritador"
)]
public class IndustrialAutomationModule: BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        // Operators
        context.RegisterPipelineOperator<PlcReadOperator>( "plc/read");
        context.RegisterPipelineOperator<PlcWriteOperator>("plc/write");

        // The operator is registered under the "iiot/unsolicitedmessage" key. Its handler and
        // resource share a different key, "iiot/cip/unsolicited".
        context.RegisterPipelineOperator<PlcUnsolicitedMessages.PlcUnsolicitedMessagesOperator>(
            "iiot/unsolicitedmessage");

        // Handlers.
        context.RegisterResourceHandler<ResourceHandlers.PlcResourceHandler>(
            "plc/allenbradley");
        context.RegisterResourceHandler<ResourceHandlers.PlcResourceHandler>(
            "plc/siemens");
        context.RegisterResourceHandler<ResourceHandlers.PlcResourceHandler>(
            "plc/generalelectric");
        context.RegisterResourceHandler<ResourceHandlers.UnsolicitedMessageHandler>(
            "iiot/cip/unsolicited");

        // Resources
        context.RegisterResource<PlcClientResource>(
            "plc/allenbradley");
        context.RegisterResource<PlcClientResource>(
            "plc/siemens");
        context.RegisterResource<PlcClientResource>(
            "plc/generalelectric");
        context.RegisterResource<PlcUnsolicitedMessages.UnsolicitedMessageListenerResource>(
            "iiot/cip/unsolicited");
        
        return Task.CompletedTask;
    }
}
