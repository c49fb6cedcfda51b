using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using FinMongoDbDataContext;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using MongoDbRepositories.Naming;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Loads, caches and versions field-classification policy.
///
/// Two requirements drive the shape of this class. First, shaping runs on the result path of hot
/// queries, so it must be able to look up a snapshot without I/O on a cache hit. The
/// <see cref="GetAsync"/> call the pipeline makes simply returns an already-completed task on a
/// cache hit, and every lookup inside the snapshot is a dictionary read.
///
/// Second, a change to the policy has to take effect on every instance without waiting for a
/// process restart. Each instance caches a snapshot with the version it was loaded at, and polls
/// the version at most once per <see cref="MongoDbRepositoryOptions.PolicyVersionPollInterval"/>.
/// When its snapshot is that old it re-reads the version; if the version moved it reloads the
/// policy. <see cref="BumpVersionAsync"/> bumps the version and drops the local snapshot, so the
/// node that changed the policy reloads it on its next call.
/// </summary>
public class FieldPolicyStore : IFieldPolicyStore
{
    /// <summary>
    /// Distributed-cache key prefix for the tenant's policy version.
    /// </summary>
    private const string VersionKeyPrefix = "fieldsec:version:";

    private readonly IFinMongoDbDataContextProvider _dataContextProvider;
    private readonly ICollectionNameResolver _collectionNameResolver;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<FieldPolicyStore> _logger;
    private readonly IKeyStore? _keyStore;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One semaphore per tenant, created on first miss and kept for the process lifetime, so
    /// concurrent misses for the same tenant share a single load.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _loadLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the store. The distributed-cache version key is optional: without it, each
    /// instance can only notice another instance's policy change after its cache entry is older
    /// than <see cref="MongoDbRepositoryOptions.PolicyCacheTtl"/>.
    /// </summary>
    public FieldPolicyStore(
        IFinMongoDbDataContextProvider dataContextProvider,
        ICollectionNameResolver collectionNameResolver,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<FieldPolicyStore> logger)
        : this(dataContextProvider, collectionNameResolver, options, logger, keyStore: null)
    {
    }

    /// <summary>
    /// Creates the store with a cross-instance version counter in the distributed cache.
    /// </summary>
    public FieldPolicyStore(
        IFinMongoDbDataContextProvider dataContextProvider,
        ICollectionNameResolver collectionNameResolver,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<FieldPolicyStore> logger,
        IKeyStore? keyStore)
    {
        _dataContextProvider = dataContextProvider;
        _collectionNameResolver = collectionNameResolver;
        _options = options.Value;
        _logger = logger;
        _keyStore = keyStore;
    }

    /// <inheritdoc />
    public async ValueTask<FieldPolicySnapshot> GetAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        // A stale check can perform a key-store read, so even the fast path may await on I/O once
        // per poll interval.
        if (_cache.TryGetValue(tenantId, out var cached) && !await IsStaleAsync(cached, cancellationToken))
        {
            return cached.Snapshot;
        }

        var loadLock = _loadLocks.GetOrAdd(tenantId, _ => new SemaphoreSlim(1, 1));
        await loadLock.WaitAsync(cancellationToken);
        try
        {
            // Rechecked under the lock because another caller may have finished loading while this
            // one waited; without this, every waiter would reload.
            if (_cache.TryGetValue(tenantId, out cached) && !await IsStaleAsync(cached, cancellationToken))
            {
                return cached.Snapshot;
            }

            var loaded = await LoadAsync(tenantId, cancellationToken);
            if (loaded == null)
            {
                if (cached != null)
                {
                    // A failed reload keeps the last snapshot that did load in service. Dropping
                    // to empty here would turn a transient blip into every caller being denied
                    // access to every classified field, which is a far worse failure than
                    // serving one policy revision late.
                    _logger.LogError(
                        "Field policy could not be reloaded for tenant {TenantId}. " +
                        "Continuing with the previously loaded policy, version {Version}.",
                        tenantId, cached.Snapshot.Version);
                    // Resetting the check time holds back the next version poll for one interval,
                    // but LoadedAt is unchanged, so the TTL has already expired and the next call
                    // still attempts a reload.
                    cached.VersionCheckedAt = DateTime.UtcNow;
                    return cached.Snapshot;
                }

                // Nothing has ever loaded for this tenant. An empty snapshot is the fail-closed
                // default, and it is deliberately not cached so that the next call retries.
                _logger.LogError(
                    "Field policy could not be loaded for tenant {TenantId} and none was cached. " +
                    "Every classified field will be denied until a load succeeds.", tenantId);
                return FieldPolicySnapshot.Empty(tenantId);
            }

            // A fresh entry replaces the old one instead of being mutated, so readers holding the
            // previous entry keep a consistent snapshot.
            _cache[tenantId] = new CacheEntry(loaded, DateTime.UtcNow, DateTime.UtcNow);
            return loaded;
        }
        finally
        {
            loadLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<long> BumpVersionAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        // Atomic upsert rather than a read/modify/write, so two instances publishing policy
        // changes at once cannot lose an increment or collide on a version number.
        var versions = GetCollection<FieldSecurityVersion>(tenantId);
        // The filter on TenantId is what makes the upsert create exactly one version row per
        // tenant.
        var filter = Builders<FieldSecurityVersion>.Filter.Eq(version => version.TenantId, tenantId);
        var update = Builders<FieldSecurityVersion>.Update
            .Inc(version => version.Version, 1)
            .SetOnInsert(version => version.TenantId, tenantId)
            .SetOnInsert(version => version.ItemId, Guid.NewGuid().ToString())
            .Set(version => version.LastUpdateDate, DateTime.UtcNow);

        var row = await versions.FindOneAndUpdateAsync(
            filter,
            update,
            new FindOneAndUpdateOptions<FieldSecurityVersion>
            {
                IsUpsert = true,
                ReturnDocument = ReturnDocument.After
            },
            cancellationToken);

        // Zero appears only if the driver returns no document, which with upsert and
        // ReturnDocument.After would not normally happen.
        var newVersion = row?.Version ?? 0;

        // Publish before dropping the local snapshot.
        await PublishVersionAsync(tenantId, newVersion);

        // The local snapshot is dropped even when publishing failed, so this node reloads
        // regardless of whether others are told.
        _cache.TryRemove(tenantId, out _);

        return newVersion;
    }

    /// <summary>
    /// Whether a cached entry must be refreshed.
    ///
    /// The TTL check is always evaluated first, so a dead or absent key store can never leave an
    /// entry served past its TTL. The version poll is rate-limited to once per
    /// <see cref="MongoDbRepositoryOptions.PolicyVersionPollInterval"/> per entry, which bounds
    /// the cross-instance detection delay independently of the TTL and keeps a hot tenant from
    /// doing a distributed-cache read on every operation.
    /// </summary>
    private async ValueTask<bool> IsStaleAsync(CacheEntry entry, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Checked before the key store is consulted, so an unreachable key store never extends an
        // entry's life past PolicyCacheTtl.
        if (now - entry.LoadedAt >= _options.PolicyCacheTtl)
        {
            return true;
        }

        if (_keyStore == null || now - entry.VersionCheckedAt < _options.PolicyVersionPollInterval)
        {
            return false;
        }

        // No cancellation token is passed here, so a slow key store is not cut short by the
        // caller's cancellation.
        var publishedVersion = await ReadPublishedVersionAsync(entry.Snapshot.TenantId);
        // Updated even when the read failed, so a down key store is retried at most once per poll
        // interval instead of on every call.
        entry.VersionCheckedAt = now;

        // An unreadable or unparsable version counts as not stale, leaving the TTL to force the
        // refresh.
        return publishedVersion.HasValue && publishedVersion.Value != entry.Snapshot.Version;
    }

    /// <summary>
    /// Loads the policy collections and the version row for a tenant. Returns <c>null</c> when any
    /// load fails, so the caller can distinguish "loaded but empty" from "could not load".
    /// </summary>
    private async Task<FieldPolicySnapshot?> LoadAsync(string tenantId, CancellationToken cancellationToken)
    {
        try
        {
            var classifications = await FindAllAsync<FieldClassification>(tenantId, cancellationToken);
            var features = await FindAllAsync<FieldClassificationFeature>(tenantId, cancellationToken);

            // The version is read after the rules, so a bump between the two reads can pair older
            // rules with the newer version; the next change or the TTL corrects it.
            var versionRow = await GetCollection<FieldSecurityVersion>(tenantId)
                .Find(Builders<FieldSecurityVersion>.Filter.Eq(version => version.TenantId, tenantId))
                .FirstOrDefaultAsync(cancellationToken);

            var snapshot = new FieldPolicySnapshot(
                tenantId,
                versionRow?.Version ?? 0,
                classifications,
                features);

            _logger.LogInformation(
                "Field policy loaded for tenant {TenantId}: version {Version}, {Rules} rule(s), {Features} feature grant(s).",
                tenantId, snapshot.Version, classifications.Count, features.Count);

            return snapshot;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Field policy could not be loaded for tenant {TenantId}.", tenantId);
            // Any exception, including a missing data context, becomes null, so GetAsync can fall
            // back to the cached or empty snapshot.
            return null;
        }
    }

    /// <summary>
    /// Reads every live document of an entity for a tenant. The tenant filter is applied in the
    /// query itself.
    /// </summary>
    private async Task<List<T>> FindAllAsync<T>(string tenantId, CancellationToken cancellationToken) where T : EntityBase
    {
        // Ne true also keeps documents whose IsMarkedToDelete field is missing or null.
        var filter = Builders<T>.Filter.Eq(document => document.TenantId, tenantId)
                   & Builders<T>.Filter.Ne(document => document.IsMarkedToDelete, true);

        return await GetCollection<T>(tenantId)
            .Find(filter)
            .ToListAsync(cancellationToken);
    }

    private IMongoCollection<T> GetCollection<T>(string tenantId)
    {
        var dataContext = _dataContextProvider.GetTenantDataContext(tenantId)
            ?? throw new InvalidOperationException($"No Mongo data context is registered for tenant '{tenantId}'.");

        return dataContext.GetCollection<T>(_collectionNameResolver.Resolve<T>());
    }

    private async Task<long?> ReadPublishedVersionAsync(string tenantId)
    {
        if (_keyStore == null)
        {
            return null;
        }

        try
        {
            var stored = await _keyStore.GetValueAsync(VersionKeyPrefix + tenantId);
            // A missing or non-numeric value yields null, which IsStaleAsync treats as no change.
            return long.TryParse(stored, out var version) ? version : null;
        }
        catch (Exception ex)
        {
            // The cache TTL is the backstop: with the version unreadable this node simply
            // follows the policy change some time later instead of immediately.
            _logger.LogWarning(
                "Field policy version could not be read from the key store for tenant {TenantId}; falling back to the cache TTL. ErrorType: {ErrorType}",
                tenantId, ex.GetType().Name);
            return null;
        }
    }

    private async Task PublishVersionAsync(string tenantId, long version)
    {
        if (_keyStore == null)
        {
            return;
        }

        try
        {
            // Overwrites the key with the new value; a slower publisher of an older version could
            // overwrite a newer one.
            await _keyStore.AddKeyAsync(VersionKeyPrefix + tenantId, version.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Field policy version {Version} for tenant {TenantId} was stored but could not be published to the key store; other instances will pick it up when their cache TTL expires. ErrorType: {ErrorType}",
                version, tenantId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// A cached snapshot and the two times that decide when to stop trusting it: when it loaded
    /// (the TTL backstop) and when its version was last compared with the key store.
    /// </summary>
    private sealed class CacheEntry
    {
        public CacheEntry(FieldPolicySnapshot snapshot, DateTime loadedAt, DateTime versionCheckedAt)
        {
            Snapshot = snapshot;
            LoadedAt = loadedAt;
            VersionCheckedAt = versionCheckedAt;
        }

        public FieldPolicySnapshot Snapshot { get; }

        public DateTime LoadedAt { get; }

        public DateTime VersionCheckedAt { get; set; }
    }
}
