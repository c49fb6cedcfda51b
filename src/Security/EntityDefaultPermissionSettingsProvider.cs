using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

/// <summary>
/// Reads the default-permission settings document for an entity and caches the answer
/// per tenant and entity for the configured time to live.
/// </summary>
public class EntityDefaultPermissionSettingsProvider : IEntityDefaultPermissionSettingsProvider
{
    /// <summary>
    /// Optional dependency; when it is null, GetAsync always returns null and nothing is cached.
    /// </summary>
    private readonly IRowLevelSecurityRepository? _repository;
    private readonly MongoDbRepositoryOptions _options;
    private readonly Func<DateTime> _utcNow;

    public EntityDefaultPermissionSettingsProvider(
        IOptions<MongoDbRepositoryOptions> options,
        IRowLevelSecurityRepository? repository = null)
        : this(repository, options, () => DateTime.UtcNow)
    {
    }

    // Internal seam so the cache expiry can be exercised with an artificial clock.
    internal EntityDefaultPermissionSettingsProvider(
        IRowLevelSecurityRepository? repository,
        IOptions<MongoDbRepositoryOptions> options,
        Func<DateTime> utcNow)
    {
        _repository = repository;
        _options = options.Value;
        _utcNow = utcNow;
    }

    /// <summary>
    /// Keyed by tenant and entity, although the read below passes only the entity name; the tenant
    /// part keeps each tenant's answer separate in the cache.
    /// </summary>
    private readonly ConcurrentDictionary<(string Tenant, string Entity), CacheEntry> _cache = new();
    private readonly ConcurrentDictionary<(string Tenant, string Entity), SemaphoreSlim> _loadLocks = new();

    public async ValueTask<EntityBase?> GetAsync(
        string tenantId,
        string entityName,
        CancellationToken cancellationToken = default)
    {
        // No repository means the host registered no settings source (the dependency
        // is optional on purpose), so there is nothing to compare against.
        if (_repository is null)
        {
            return null;
        }

        var key = (tenantId, entityName);

        if (TryGetFresh(key, out var cached))
        {
            return cached;
        }

        // One gate per key, so a cold key triggers a single load and concurrent callers wait for
        // it. Gates are never removed, so there is one per key ever seen.
        var gate = _loadLocks.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, because a caller that waited gets the entry the first
            // loader just stored.
            if (TryGetFresh(key, out cached))
            {
                return cached;
            }

            var settings = await _repository.GetSettingsAsync(entityName)
                .ConfigureAwait(false);
            // A null answer is cached too, so a missing settings document is not read again until
            // the TTL passes.
            _cache[key] = new CacheEntry(_utcNow(), settings);
            return settings;
        }
        finally
        {
            gate.Release();
        }
    }

    private bool TryGetFresh((string Tenant, string Entity) key, out EntityBase? value)
    {
        if (_cache.TryGetValue(key, out var entry) &&
            _utcNow() - entry.LoadedUtc < _options.SettingsCacheTtl)
        {
            value = entry.Value;
            return true;
        }

        value = null;
        return false;
    }

    private sealed record CacheEntry(DateTime LoadedUtc, EntityBase? Value);
}
