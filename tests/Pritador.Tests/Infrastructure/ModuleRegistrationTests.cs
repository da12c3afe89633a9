/*
 * Registers two virtual resource handlers through RegisterVirtualResourceHandler and checks what
 * each one leaves behind. One result is a keyed VirtualResourceRegistration in the service
 * collection, and the other is a set of component entries in the registry. A private class acts as
 * both the registration context and the component registry. It records each registered (type, id)
 * pair and throws on the lookups the test does not need.
 */
using Microsoft.Extensions.DependencyInjection;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Tests.Infrastructure;

public class ModuleRegistrationTests
{
    private class Registrations : IModuleRegistrationContext, IModuleComponentRegistry
    {
        public IServiceCollection Services { get; } = new ServiceCollection();
        /// <summary>
        /// Returning itself makes every component registration land in this same object's
        /// Registered list.
        /// </summary>
        public IModuleComponentRegistry ComponentRegistry => this;
        public List<(string Type, string Id)> Registered { get; } = [];
        public IQueryable<ModuleComponentRegistration> Components => throw new NotSupportedException();
        public IEnumerable<ModuleComponentRegistration> FindComponentsByType(string type) => throw new NotSupportedException();
        public ModuleComponentRegistration FindComponent(string type, string id, string? moduleId = null) => throw new NotSupportedException();

        public Task RegisterComponentAsync<T>(string type, string id) where T : class
        {
            Registered.Add((type, id));
            return Task.CompletedTask;
        }
    }

    private class CsvHandler : BaseResourceHandler;
    private class JsonHandler : BaseResourceHandler;

    [Fact]
    public void Each_virtual_resource_keeps_its_own_kind()
    {
        var context = new Registrations();
        // The two handler ids are distinct, so each keyed registration can be resolved separately.
        const string csvId = "874ca096-fef8-4528-ab7f-090cd9a3ba25", jsonId = "5473bba5-3276-4118-92f7-fa49ef988ed6";

        // "std" is a prefix of the second kind "std/json"; the asserts below show that the later
        // registration does not overwrite the first one's Kind.
        context.RegisterVirtualResourceHandler<CsvHandler>(csvId, "std");
        context.RegisterVirtualResourceHandler<JsonHandler>(jsonId, "std/json");

        var services = context.Services.BuildServiceProvider();
        Assert.Equal("std", services.GetRequiredKeyedService<VirtualResourceRegistration>(csvId).Kind);
        Assert.Equal("std/json", services.GetRequiredKeyedService<VirtualResourceRegistration>(jsonId).Kind);
        // Registering the JSON handler recorded it twice: under its id as a virtual resource
        // handler and under its kind as a resource handler.
        Assert.Contains((ModuleComponentType.VirtualResourceHandler, jsonId), context.Registered);
        Assert.Contains((ModuleComponentType.ResourceHandler, "std/json"), context.Registered);
    }
}
