/*
 * Registers the MQTT module with the host: a singleton connection factory, the publish and
 * subscribe pipeline operators under their "std/mqtt" identifiers, and the resource handler plus
 * resource type under one shared resource key.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Mqtt.Operators;
using Pritador.Fusion.Pipeline.Mqtt.ResourceHandlers;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.Mqtt;

[Module("mqtt", "MQTT", "MQTT module", "Pritador", "Pritador")]
public class MqttModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        // Singleton, so every MQTT resource and subscription client resolved from the container
        // shares one factory instance.
        context.Services.AddSingleton<MqttConnectionFactory>();
        
        context.RegisterPipelineOperator<MqttPublishOperator>("std/mqtt/publish");
        context.RegisterPipelineOperator<MqttSubscribeOperator>("std/mqtt/subscribe");

        context.RegisterResourceHandler<MqttResourceHandler>(MqttConstants.MqttClientResource);
        context.RegisterResource<MqttClientResource>(MqttConstants.MqttClientResource);
        
        return Task.CompletedTask;
    }
}
