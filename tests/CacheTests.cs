/*
 * Integration tests that build separate service providers from command-line style settings, each
 * acting as one cache instance, against a server at the configured address. They cover one factory
 * run per key, sharing between instances, backplane eviction, option binding, connection timing,
 * JSON defaults and null checks. Each test uses a new GUID key so runs don't collide.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using ZiggyCreatures.Caching.Fusion;
using ZiggyCreatures.Caching.Fusion.Backplane;

namespace Elladex.Cache.Tests;

public class CacheTests
{
    private static ServiceProvider Build(params string[] settings) => new ServiceCollection()
        .AddElladexCache(new ConfigurationBuilder().AddCommandLine(settings).Build()).BuildServiceProvider();

    /// <summary>
    /// Polls the check up to 50 times, 100 ms apart, so it returns false after about five seconds;
    /// negative cases take that long.
    /// </summary>
    private static async Task<bool> Eventually(Func<Task<bool>> check)
    {
        for (var i = 0; i < 50; i++)
        {
            if (await check()) return true;
            await Task.Delay(100);
        }
        return false;
    }

    // The cache puts a format segment after the prefix.
    private static Task<bool> Stored(ServiceProvider sp, string key) => Eventually(async () =>
        await sp.GetRequiredService<IConnectionMultiplexer>().GetServers()[0].KeysAsync(pattern: "Elladex:*" + key).AnyAsync());

    /// <summary>
    /// On a hit the stored value comes back and ran is not called, so a test can tell a hit from a
    /// miss.
    /// </summary>
    private static ValueTask<string> Get(ServiceProvider sp, string key, string value, Action ran = null) =>
        sp.GetRequiredService<HybridCache>().GetOrCreateAsync(key, _ => { ran?.Invoke(); return ValueTask.FromResult(value); });

    [Fact]
    public async Task GetOrCreateRunsFactoryOnceAndStoresUnderInstanceName()
    {
        using var sp = Build();
        var (key, runs) = (Guid.NewGuid().ToString(), 0);
        Assert.Equal("v", await Get(sp, key, "v", () => runs++));
        // This factory would return "other", so getting "v" shows the cached entry was used.
        Assert.Equal("v", await Get(sp, key, "other", () => runs++));
        Assert.Equal(1, runs);
        Assert.True(await Stored(sp, key));
    }

    [Fact]
    public async Task SecondInstanceReadsFirstInstancesValue()
    {
        using var first = Build();
        using var second = Build();
        var (key, ran) = (Guid.NewGuid().ToString(), false);
        await Get(first, key, "shared");
        Assert.True(await Stored(first, key));
        // second starts with an empty local copy, so getting "shared" without running its factory
        // means it read what first wrote to the server.
        Assert.Equal("shared", await Get(second, key, "own", () => ran = true));
        Assert.False(ran);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BackplaneDropsOtherInstancesCopyOnlyWhenEnabled(bool enabled)
    {
        var setting = "--ValkeyClient:Cache:EnableBackplane=" + enabled;
        using var first = Build(setting);
        using var second = Build(setting);
        // The backplane service is registered only when the setting is true.
        Assert.Equal(enabled, second.GetService<IFusionCacheBackplane>() is not null);
        var (key, cache) = (Guid.NewGuid().ToString(), first.GetRequiredService<HybridCache>());
        // Both instances now hold "old" locally, so second sees a change only if its local copy is
        // dropped.
        await Get(first, key, "old");
        await Get(second, key, "old");

        await cache.SetAsync(key, "new");
        // With the backplane off, second keeps serving its own "old", so Eventually times out and
        // returns false, matching enabled.
        Assert.Equal(enabled, await Eventually(async () => await Get(second, key, "miss") == "new"));
        await cache.RemoveAsync(key);
        // Once its copy is dropped, second misses, runs its factory and returns "miss".
        Assert.Equal(enabled, await Eventually(async () => await Get(second, key, "miss") == "miss"));
    }

    [Fact]
    public async Task CacheSectionSetsDefaultEntryOptionsAndMissingSectionGivesDefaults()
    {
        using var set = Build("--ValkeyClient:Cache:DefaultExpirationMinutes=0",
            "--ValkeyClient:Cache:SoftTimeoutMinutes=0", "--ValkeyClient:Cache:HardTimeoutHours=3");
        using var unset = Build();
        static (double, double, double) Times(ServiceProvider sp)
        {
            var e = sp.GetRequiredService<IFusionCache>().DefaultEntryOptions;
            return (e.Duration.TotalMinutes, e.FactorySoftTimeout.TotalMinutes, e.FactoryHardTimeout.TotalHours);
        }

        Assert.Equal(0, set.GetRequiredService<IOptions<CacheOptions>>().Value.DefaultExpirationMinutes);
        Assert.Equal((0d, 0d, 3d), Times(set));
        // Without the section the test expects a 5 minute duration, a 4 minute soft timeout and a
        // 1 hour hard timeout.
        Assert.Equal((5d, 4d, 1d), Times(unset));
        var key = Guid.NewGuid().ToString();
        await Get(set, key, "old");
        // Even with a zero default expiration, the test expects the second call to return the
        // stored "old".
        Assert.Equal("old", await Get(set, key, "new"));
    }

    [Fact]
    public void ValkeyConnectsOnceToTheConfiguredServerWhenResolved()
    {
        using var sp = Build("--ValkeyClient:ConnectionString=127.0.0.1:6379");
        // Building this provider does not fail; the connection attempt to port 1 fails only when
        // the multiplexer is resolved below.
        using var unreachable = Build("--ValkeyClient:ConnectionString=127.0.0.1:1");
        var multiplexer = sp.GetRequiredService<IConnectionMultiplexer>();

        Assert.Same(multiplexer, sp.GetRequiredService<IConnectionMultiplexer>());
        Assert.Equal("127.0.0.1:6379", multiplexer.GetEndPoints().Single().ToString());
        Assert.Throws<RedisConnectionException>(() => unreachable.GetRequiredService<IConnectionMultiplexer>());
    }

    private enum Kind { First, Second }

    private record Item(int Count, Kind Kind, string Note)
    {
        public required string Name { get; init; }
    }

    [Fact]
    public void DefaultSerializerOptionsReadLenientlyAndWriteEnumNamesWithoutNulls()
    {
        var options = ServiceCollectionExtensions.DefaultSerializerOptions;
        // The names differ in case and the count arrives as a string, yet both are read; Name is
        // absent and stays null even though it is required.
        var item = JsonSerializer.Deserialize<Item>("""{"COUNT":"5","kind":"Second"}""", options)!;

        Assert.Equal((null, 5, Kind.Second), (item.Name, item.Count, item.Kind));
        // The output uses lower camel case names and the enum name, and it leaves out the null
        // Note.
        Assert.Equal("""{"count":1,"kind":"First","name":"n"}""", JsonSerializer.Serialize(new Item(1, Kind.First, null) { Name = "n" }, options));
    }

    [Fact]
    public void NullArgumentsThrow()
    {
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.AddElladexCache(null!, new ConfigurationBuilder().Build()));
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddElladexCache(null!));
    }
}
