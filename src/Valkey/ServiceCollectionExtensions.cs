using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Elladex.Valkey;

public static class ServiceCollectionExtensions
{
    private const string SectionName = "ValkeyClient";

    /// <summary>
    /// Registers one shared multiplexer, connected when first resolved, for the StackExchange.Redis
    /// configuration string at ValkeyClient:ConnectionString; localhost:6379 when it is absent.
    /// </summary>
    public static IServiceCollection AddValkey(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var connectionString = configuration.GetSection(SectionName)["ConnectionString"] ?? "localhost:6379";
        services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(connectionString));

        return services;
    }
}
