namespace PelviFen.Core.Interfaces;

public interface ICacheService
{
    Task<string?> GetStringAsync(string key);
    Task SetStringAsync(string key, string value, TimeSpan expiry);
    Task RemoveAsync(string key);
    Task InvalidatePatternAsync(string pattern);
}
