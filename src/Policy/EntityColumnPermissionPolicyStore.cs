/*
 * Turns a tenant's column-permission documents into a field policy snapshot and serves it through
 * IFieldPolicyStore, caching one snapshot per tenant for CacheTtl. GetAsync answers from the cache
 * while the entry is fresh. Otherwise it takes that tenant's lock, reads every document not marked
 * for deletion, and hands the result to Project. Project gives each column a classification
 * labelled by its sorted grant tokens and emits one feature per token and operation, using the
 * options' token rules. BumpVersionAsync only drops the cached entry, so the next GetAsync reloads
 * the catalog.
 */
using System.Collections.Concurrent;
using FinMongoDbDataContext;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Maps grant tokens to field operations for the projection; the defaults can be replaced through
/// options binding.
/// </summary>
public sealed class EntityColumnPermissionSourceOptions
{
    /// <summary>
    /// Has no default, so it must be configured before the store reads anything.
    /// </summary>
    public string CollectionName { get; set; }

    /// <summary>Leaf of the acting scope that grants full access to every field.</summary>
    public ISet<string> FullAccessTokens { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Owner_Admin",
        "Admin",
        "SuperAdmin",
    };

    /// <summary>Operations granted per normalized grant token, matched by suffix.</summary>
    public IDictionary<string, FieldOperation[]> OperationsBySuffix { get; set; } =
        new Dictionary<string, FieldOperation[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["_UpdateAny"] = new[] { FieldOperation.Update },
            ["_Update"] = new[] { FieldOperation.Update },
            ["_Create"] = new[] { FieldOperation.Insert },
            ["_ReadAny"] = new[] { FieldOperation.Read },
            ["_Read"] = new[] { FieldOperation.Read },
        };

    /// <summary>Operations for a token that matches none of the suffixes above.</summary>
    public IList<FieldOperation> DefaultOperations { get; set; } =
        new[] { FieldOperation.Read, FieldOperation.Properties };

    /// <summary>How long a loaded projection is served before the catalog is re-read.</summary>
    public TimeSpan CacheTtl { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The full-access check uses the set's own comparer, and suffixes match case-insensitively.
    /// For example, "Admin" gets all four operations, "Sales_ReadAny" gets Read, and "Viewer" falls
    /// through to Read and Properties.
    /// </summary>
    public IReadOnlyList<FieldOperation> OperationsFor(string token)
    {
        if (FullAccessTokens.Contains(token))
            return [FieldOperation.Read, FieldOperation.Insert, FieldOperation.Update, FieldOperation.Properties];

        // The first suffix that matches wins, and its configured array is returned as is rather
        // than copied.
        foreach (var (suffix, operations) in OperationsBySuffix)
            if (token.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return operations;

        // Spreads into a new collection, so callers never hold DefaultOperations itself.
        return [.. DefaultOperations];
    }
}

/// <summary>
/// Builds classification/feature documents from the permission catalog and serves them
/// through the standard store contract.
/// </summary>
public sealed class EntityColumnPermissionPolicyStore : IFieldPolicyStore
{
    // Rows that ended up with no grants collapse here, so the entity still gets the
    // counted absent-field policy instead of a silently unprotected read.
    internal const string NoPermissions = "(no permissions)";

    private readonly IFinMongoDbDataContextProvider _dataContextProvider;
    private readonly EntityColumnPermissionSourceOptions _options;
    private readonly ILogger<EntityColumnPermissionPolicyStore> _logger;
    /// <summary>
    /// Tenant id to snapshot plus load time, keyed case-insensitively, so "T1" and "t1" share one
    /// entry and one lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    // One lock per tenant. Without it, a burst that straddles a cold start or an expired
    // TTL has every query load the catalog at once, each caching its own snapshot.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _loadLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The clock used both for the TTL comparisons and for stamping LoadedAt.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    public EntityColumnPermissionPolicyStore(
        IFinMongoDbDataContextProvider dataContextProvider,
        IOptions<EntityColumnPermissionSourceOptions> options,
        ILogger<EntityColumnPermissionPolicyStore> logger)
        : this(dataContextProvider, options, logger, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// Lets a caller supply the clock, so TTL expiry can be driven without waiting.
    /// </summary>
    internal EntityColumnPermissionPolicyStore(
        IFinMongoDbDataContextProvider dataContextProvider,
        IOptions<EntityColumnPermissionSourceOptions> options,
        ILogger<EntityColumnPermissionPolicyStore> logger,
        Func<DateTime> utcNow)
    {
        _dataContextProvider = dataContextProvider;
        _options = options.Value;
        _logger = logger;
        _utcNow = utcNow;
    }

    public async ValueTask<FieldPolicySnapshot> GetAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        // The fast path needs no lock. An entry exactly CacheTtl old counts as expired.
        if (_cache.TryGetValue(tenantId, out var cached) && _utcNow() - cached.LoadedAt < _options.CacheTtl)
            return cached.Snapshot;

        var gate = _loadLocks.GetOrAdd(tenantId, _ => new SemaphoreSlim(1, 1));
        // If cancellation fires while waiting, this throws before the try block, so the finally
        // never releases a lock that was not taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A coalesced caller finds what the caller that took the lock loaded.
            if (_cache.TryGetValue(tenantId, out cached) && _utcNow() - cached.LoadedAt < _options.CacheTtl)
                return cached.Snapshot;

            List<EntityColumnPermission> documents;
            try
            {
                // A tenant with no registered data context is treated like any other load failure
                // by the catch below.
                var dataContext = _dataContextProvider.GetTenantDataContext(tenantId)
                    ?? throw new InvalidOperationException(
                        $"No Mongo data context is registered for tenant '{tenantId}'.");

                var collection = dataContext.GetCollection<EntityColumnPermission>(_options.CollectionName);

                // Mongo's $ne also matches documents that lack IsMarkedToDelete, so only rows
                // explicitly set to true are excluded.
                documents = await collection
                    .Find(Builders<EntityColumnPermission>.Filter.Ne(d => d.IsMarkedToDelete, true))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed refresh must not evict the policy that was working. Returning
                // the cached snapshot keeps reads correct against the last good catalog;
                // the next caller simply retries the load.
                if (cached is not null)
                {
                    _logger.LogError(
                        exception,
                        "Column permissions could not be reloaded for tenant {TenantId}. "
                        + "Continuing with the previous projection, version {Version}.",
                        tenantId, cached.Snapshot.Version);

                    return cached.Snapshot;
                }

                _logger.LogError(
                    exception,
                    "Column permissions could not be read for tenant {TenantId} and none were "
                    + "cached. Every classified field will be denied until a load succeeds.",
                    tenantId);

                // This empty snapshot is not cached, so every call retries the load until one
                // succeeds.
                return FieldPolicySnapshot.Empty(tenantId);
            }

            var snapshot = Project(tenantId, documents, _options);
            // The entry is stamped after projecting, so the TTL runs from the moment the snapshot
            // became available.
            _cache[tenantId] = new CacheEntry(snapshot, _utcNow());

            // The arguments fill the placeholders in order: the document count for Entities, the
            // classification rows for Fields, and the distinct labels that have features for
            // Classifications.
            _logger.LogInformation(
                "Column permissions projected for tenant {TenantId}: {Entities} entities, "
                + "{Fields} fields, {Classifications} classifications, version {Version}.",
                tenantId, documents.Count, snapshot.Classifications.Count,
                snapshot.ClassificationFeatures.Select(f => f.Classification).Distinct().Count(),
                snapshot.Version);

            return snapshot;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Takes no lock and returns 0 rather than a version. A GetAsync already loading can still
    /// store its result after the removal.
    /// </summary>
    public Task<long> BumpVersionAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        _logger.LogWarning(
            "A field policy write was committed for tenant {TenantId}, but column permissions "
            + "are served from '{Collection}', which that write does not touch. The cached "
            + "projection was dropped; edit the source documents to change policy.",
            tenantId, _options.CollectionName);

        _cache.TryRemove(tenantId, out _);
        return Task.FromResult(0L);
    }

    /// <summary>
    /// Example: column Amount with permissions [" Fin_Read ", "Fin_Update", "Fin_Read"] becomes the
    /// sorted set {Fin_Read, Fin_Update} and the label "Fin_Read|Fin_Update". That label yields a
    /// Read feature for Fin_Read and an Update feature for Fin_Update.
    /// </summary>
    internal static FieldPolicySnapshot Project(
        string tenantId,
        IReadOnlyList<EntityColumnPermission> source,
        EntityColumnPermissionSourceOptions options)
    {
        var classifications = new List<FieldClassification>();
        var grants = new Dictionary<string, string[]>(StringComparer.Ordinal);

        foreach (var entity in source)
        {
            // Documents without an entity name contribute neither classifications nor features.
            if (string.IsNullOrEmpty(entity.EntityName))
                continue;

            var columns = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);

            foreach (var permission in entity.Attributes ?? Array.Empty<ColumnPermission>())
            {
                // Null entries and empty column names are skipped. A column listed twice in one
                // document merges its tokens into one set.
                if (permission?.ColumnName is not { Length: > 0 } column)
                    continue;

                if (!columns.TryGetValue(column, out var tokens))
                    columns[column] = tokens = new SortedSet<string>(StringComparer.Ordinal);

                foreach (var token in permission.Permissions ?? Array.Empty<string>())
                {
                    // Tokens are trimmed and then deduplicated case-sensitively, so "Fin_Read" and
                    // "fin_read" stay distinct.
                    var normalized = token?.Trim();
                    if (!string.IsNullOrEmpty(normalized))
                        tokens.Add(normalized);
                }
            }

            foreach (var (path, tokens) in columns)
            {
                var orderedTokens = tokens.ToArray();
                // Ordinal sorting makes the label independent of the order in which tokens arrive.
                // Columns with the same token set, in any entity, therefore share one label and
                // one grants entry.
                var label = orderedTokens.Length == 0 ? NoPermissions : string.Join("|", orderedTokens);
                grants[label] = orderedTokens;

                classifications.Add(new FieldClassification
                {
                    TenantId = tenantId,
                    EntityName = entity.EntityName,
                    FieldPath = path,
                    Classification = label,
                });
            }
        }

        var features = new List<FieldClassificationFeature>();

        // The empty token array stored for NoPermissions produces no features.
        foreach (var (classification, tokens) in grants)
        foreach (var token in tokens)
        foreach (var operation in options.OperationsFor(token))
            features.Add(new FieldClassificationFeature
            {
                TenantId = tenantId,
                Classification = classification,
                FeatureId = token,
                Operation = operation,
                EntityName = null,
            });

        // Built from the whole loaded list, including documents skipped above.
        return new FieldPolicySnapshot(tenantId, Version(source), classifications, features);
    }

    // Version is a pure function of what was loaded, never a running counter.
    internal static long Version(IReadOnlyList<EntityColumnPermission> source)
    {
        // Folds the document count and, for each document in order, its update ticks, name length
        // and attribute count. An empty list gives 17 * 31 + 0 = 527.
        long hash = 17L;

        hash = hash * 31L + source.Count;

        foreach (var entity in source)
        {
            hash = hash * 31L + entity.LastUpdateDate.Ticks;
            hash = hash * 31L + (entity.EntityName?.Length ?? 0);
            hash = hash * 31L + (entity.Attributes?.Length ?? 0);
        }

        // Multiplication wraps on overflow. Masking the sign bit keeps the result non-negative.
        return hash & long.MaxValue;
    }

    private sealed record CacheEntry(FieldPolicySnapshot Snapshot, DateTime LoadedAt);
}
