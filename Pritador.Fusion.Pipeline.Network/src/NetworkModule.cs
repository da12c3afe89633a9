/*
 * Declares the network module; its registration binds UDP send and receive operators to pipeline
 * keys and a socket resource type to a shared constant key.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Network.Operators;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Network
{
    [Module("network", 
        "Network", 
        "Provides functionality to transmit, receive, control, and parse packets on a network.", 
        "Pritador",
        "Pritador",
        null)]
    public class NetworkModule : BaseModule
    {
        public override Task RegisterAsync(IModuleRegistrationContext context)
        {
            context.RegisterPipelineOperator<SendUdpOperator>("network/udp/send");
            context.RegisterPipelineOperator<ReceiveUdpOperator>("network/udp/receive");
            context.RegisterResource<SocketResource>(NetworkConstants.SocketResource);
            // The registration work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
