/*
 * Registers a hybrid cache that layers FusionCache's in-memory cache over a Redis distributed
 * cache and, when enabled, a Redis backplane that keeps nodes in sync. Settings are read once from
 * the configuration section when the services are registered, so the cache is built from that
 * snapshot rather than from later option reloads. The distributed cache and the backplane both
 * reuse the connection multiplexer resolved from the container instead of opening their own.
 * Cached values are serialized with the shared JSON options, which relax required-property checks
 * and accept numbers written as strings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Elladex.Valkey;
using ZiggyCreatures.Caching.Fusion;
using ZiggyCreatures.Caching.Fusion.Backplane;
using ZiggyCreatures.Caching.Fusion.Backplane.StackExchangeRedis;

namespace Elladex.Cache;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Web defaults give camelCase names; nulls are dropped on write, enums travel as strings, and
    /// a reference cycle is written as null instead of throwing.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { ClearRequired }
        }
    };

    private const string SectionName = "ValkeyClient:Cache";

    /// <summary>
    /// Marks every property of object types as not required, so a payload that lacks a required
    /// member still deserializes instead of throwing; other kinds, such as collections, are left
    /// untouched.
    /// </summary>
    private static void ClearRequired(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != JsonTypeInfoKind.Object) return;
        foreach (var prop in typeInfo.Properties)
        {
            prop.IsRequired = false;
        }
    }

    public static IServiceCollection AddElladexCache(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddValkey(configuration);
        // Binds the section for anything that consumes IOptions<CacheOptions>.
        services.Configure<CacheOptions>(configuration.GetSection(SectionName));

        // Falls back to defaults when the section is missing; this copy, not the bound options,
        // drives the setup below.
        var cacheOptions = configuration.GetSection(SectionName).Get<CacheOptions>() ?? new();

        if (cacheOptions.EnableBackplane)
        {
            services.AddSingleton<IFusionCacheBackplane>(sp =>
            {
                // Resolved when the backplane singleton is first built; the factory then hands
                // back that same connection.
                var multiplexer = sp.GetRequiredService<IConnectionMultiplexer>();
                var options = new RedisBackplaneOptions
                {
                    ConnectionMultiplexerFactory = () => Task.FromResult(multiplexer)
                };
                return new RedisBackplane(Options.Create(options), sp.GetService<ILogger<RedisBackplane>>());
            });
        }

        var builder = services.AddFusionCache()
            .WithOptions(options =>
            {
                options.BackplaneChannelPrefix = cacheOptions.BackplaneChannelName;
                // With defaults, entries stay fresh 5 minutes, and a factory gets 4 minutes before the
                // soft timeout and 1 hour before the hard one.
                options.DefaultEntryOptions = new FusionCacheEntryOptions
                {
                    Duration = TimeSpan.FromMinutes(cacheOptions.DefaultExpirationMinutes),
                    FactorySoftTimeout = TimeSpan.FromMinutes(cacheOptions.SoftTimeoutMinutes),
                    FactoryHardTimeout = TimeSpan.FromHours(cacheOptions.HardTimeoutHours),
                    IsFailSafeEnabled = true,
                    AllowBackgroundDistributedCacheOperations = true
                };
                options.EnableAutoRecovery = true;
            })
            .WithDistributedCache(sp =>
            {
                var multiplexer = sp.GetRequiredService<IConnectionMultiplexer>();
                var options = new RedisCacheOptions
                {
                    ConnectionMultiplexerFactory = () => Task.FromResult(multiplexer),
                    InstanceName = cacheOptions.InstanceName
                };
                // Store keys are prefixed with InstanceName, "Elladex:" by default.
                return new RedisCache(Options.Create(options));
            })
            .WithSystemTextJsonSerializer(DefaultSerializerOptions)
            .AsHybridCache();

        // Must match the check above, because the registered backplane exists only when that
        // singleton was added.
        if (cacheOptions.EnableBackplane)
        {
            builder.WithRegisteredBackplane();
        }

        return services;
    }
}
