/*
 * Keeps the latest live connection in process memory under one key and fills it on a miss by
 * sending GetLastLiveConnectionQuery through a mediator taken from a new DI scope.
 * GetLiveConnectionAsync returns the cached value when present. Otherwise it stores the query
 * result through SetLiveConnection and returns it. SetLiveConnection writes the entry with the
 * expirations read once from ShipApiCacheOptions at construction, then raises
 * OnLiveConnectionChanged. A reload after expiry therefore notifies subscribers just as an
 * explicit update does.
 */
using IxdeTec.Ship.Application.Domain.Connection.Queries;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using MediatR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Cache;

public class ShipApiCacheOptions
{
    /// <summary>
    /// Null leaves the entry with no absolute expiry; with SlidingExpiration also null it never
    /// expires.
    /// </summary>
    public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }
    
    public TimeSpan? SlidingExpiration { get; set; }
}

public interface IShipApiCacheProvider
{
    Task<LiveConnectionDto> GetLiveConnectionAsync();
    
    void SetLiveConnection(LiveConnectionDto liveConnectionDto);

    event LiveConnectionChangeDelegate OnLiveConnectionChanged;
}

public delegate void LiveConnectionChangeDelegate(LiveConnectionDto value);

public class ShipApiCacheProvider : IShipApiCacheProvider
{
    private readonly IMemoryCache _memoryCache;
    private readonly IServiceProvider _serviceProvider;
    private readonly MemoryCacheEntryOptions _memoryCacheOptions;
    private readonly ILogger<ShipApiCacheProvider> _logger;
    

    public ShipApiCacheProvider(IMemoryCache memoryCache, IServiceProvider serviceProvider, ILogger<ShipApiCacheProvider> logger, IOptions<ShipApiCacheOptions> cacheConfiguration)
    {
        _memoryCache = memoryCache;
        _serviceProvider = serviceProvider;
        _logger = logger;

        // The configured expirations, applied by SetLiveConnection.
        _memoryCacheOptions = new MemoryCacheEntryOptions()
        {
            SlidingExpiration = cacheConfiguration.Value.SlidingExpiration, 
            AbsoluteExpirationRelativeToNow = cacheConfiguration.Value.AbsoluteExpirationRelativeToNow
        };
    }

    public async Task<LiveConnectionDto> GetLiveConnectionAsync()
    {
        // The key is the type name, so every provider sharing this IMemoryCache reads and replaces
        // the same entry.
        if (_memoryCache.TryGetValue(nameof(LiveConnectionDto), out LiveConnectionDto cachedLiveConnection))
            return cachedLiveConnection;
        
        using IServiceScope scope = _serviceProvider.CreateScope();

        // The scope is disposed when the method returns, so services resolved for the query do not
        // outlive this call. Two misses at once both run the query and both store and announce
        // their results.
        LiveConnectionDto liveConnectionDto = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new GetLastLiveConnectionQuery());
        
        SetLiveConnection(liveConnectionDto);

        return liveConnectionDto;
    }
    
    public void SetLiveConnection(LiveConnectionDto liveConnectionDto)
    {
        // NeverRemove keeps the entry through memory compaction; it lives until replaced or until
        // the configured expiration.
        var options = new MemoryCacheEntryOptions()
        {
             Priority = CacheItemPriority.NeverRemove,
             SlidingExpiration = _memoryCacheOptions.SlidingExpiration,
             AbsoluteExpirationRelativeToNow = _memoryCacheOptions.AbsoluteExpirationRelativeToNow
        };
        
        _memoryCache.Set(nameof(LiveConnectionDto), liveConnectionDto, options);

        // Handlers run synchronously after the entry is written, so a handler that calls
        // GetLiveConnectionAsync gets the new value; with no subscribers nothing is invoked.
        OnLiveConnectionChanged?.Invoke(liveConnectionDto);
    }
    
    
    public event LiveConnectionChangeDelegate? OnLiveConnectionChanged;
} 
