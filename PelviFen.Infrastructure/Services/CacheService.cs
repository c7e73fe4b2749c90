using PelviFen.Core.Interfaces;
using StackExchange.Redis;

namespace PelviFen.Infrastructure.Services;

public class CacheService : ICacheService
{
    private readonly IConnectionMultiplexer _redis;

    public CacheService(IConnectionMultiplexer redis)
    {
        _redis = redis;
    }

    public async Task<string?> GetStringAsync(string key)
    {
        return await _redis.GetDatabase().StringGetAsync(key);
    }

    public async Task SetStringAsync(string key, string value, TimeSpan expiry)
    {
        await _redis.GetDatabase().StringSetAsync(key, value, expiry);
    }

    public async Task RemoveAsync(string key)
    {
        await _redis.GetDatabase().KeyDeleteAsync(key);
    }

    // Deletes every key that matches the glob pattern, on each server.
    public async Task InvalidatePatternAsync(string pattern)
    {
        var database = _redis.GetDatabase();
        foreach (var endpoint in _redis.GetEndPoints())
        {
            await foreach (var key in _redis.GetServer(endpoint).KeysAsync(database.Database, pattern))
            {
                await database.KeyDeleteAsync(key);
            }
        }
    }
}
