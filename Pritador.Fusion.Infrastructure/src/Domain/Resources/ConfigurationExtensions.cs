using Microsoft.Extensions.Configuration;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Binds flat configuration keys ("a:b" nests b under a) to T, or to the given section of them;
    /// null when no key matches.
    /// </summary>
    public static T? GetConfiguration<T>(this IDictionary<string, string> configuration, string? section = null)
    {
        IConfiguration config = new ConfigurationBuilder()
            .AddInMemoryCollection(configuration!)
            .Build();

        if (section != null)
        {
            config = config.GetSection(section);
        }

        return config.Get<T>();
    }
}
