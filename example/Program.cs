/*
 * Asks HybridCache for one greeting twice, so "Factory ran." should print only on the first ask,
 * then removes the key so the next run builds it again.
 */
using Elladex.Cache;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Command-line arguments such as --ValkeyClient:ConnectionString=host:port become the
// configuration.
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
using var services = new ServiceCollection().AddElladexCache(configuration).BuildServiceProvider();
var cache = services.GetRequiredService<HybridCache>();
const string key = "example:greeting";

for (var ask = 1; ask <= 2; ask++)
{
    var value = await cache.GetOrCreateAsync(key, _ =>
    {
        Console.WriteLine("Factory ran.");
        return ValueTask.FromResult($"Hello, made at {DateTime.Now:T}");
    });
    Console.WriteLine($"Ask {ask}: {value}");
}

await cache.RemoveAsync(key);
