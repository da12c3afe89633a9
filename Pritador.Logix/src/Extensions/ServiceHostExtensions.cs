/*
 * Registers the Logix handlers on a CIP service host builder, all sharing one application handler.
 * The generic handler takes services without their own entry, and the two write-tag service codes
 * get dedicated handlers.
 */
using Pritador.Cip;
using Pritador.Logix.Services;
using Pritador.Logix;

namespace Pritador.Logix.Extensions;

public static class ServiceHostExtensions
{
    public static CipServiceHost.Builder AddLogixServices(this CipServiceHost.Builder builder, LogixServiceHandler handler)
    {
        builder.AddGenericService(new GenericServiceHandler(handler));

        builder.AddService(WriteTagServiceHandler.ServiceCode, new WriteTagServiceHandler(handler));
        builder.AddService(WriteTagFragmentedServiceHandler.ServiceCode, new WriteTagFragmentedServiceHandler(handler));

        return builder;
    }
}
