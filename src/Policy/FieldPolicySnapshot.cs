using System;
using System.Collections.Generic;
using System.Linq;

namespace MongoDbRepositories.Policy;

/// <summary>
/// The field policy for one tenant, loaded once and then treated as immutable.
///
/// Every lookup the filter pipeline makes while shaping a result runs on this snapshot, so the
/// snapshot is read directly rather than through async calls or the cache. A policy change does
/// not invalidate individual queries: it swaps the whole snapshot.
/// </summary>
public sealed class FieldPolicySnapshot
{
    /// <summary>
    /// Holds only explicitly classified fields; defaults are resolved through _scopes instead.
    /// </summary>
    private readonly Dictionary<(string EntityName, string FieldPath), string> _classificationByField;
    private readonly Dictionary<string, HashSet<string>> _configuredPathsByEntity;
    private readonly Dictionary<(string Classification, FieldOperation Operation, string EntityName), HashSet<string>> _featuresByGrant;
    /// <summary>
    /// Keyed by the raw entity and path with nulls folded to empty, so one dictionary serves the
    /// field row, the entity wildcard (path empty) and the tenant wildcard (both empty).
    /// </summary>
    private readonly Dictionary<(string EntityName, string FieldPath), FieldClassification> _scopes;

    /// <summary>
    /// Builds a snapshot and pre-indexes it for the lookups the shaping pipeline runs on every
    /// operation, so neither shaping nor policy materialization ever rescans the rule list.
    /// </summary>
    public FieldPolicySnapshot(
        string tenantId,
        long version,
        IReadOnlyCollection<FieldClassification> classifications,
        IReadOnlyCollection<FieldClassificationFeature> classificationFeatures)
    {
        TenantId = tenantId;
        Version = version;
        LoadedAt = DateTime.UtcNow;
        Classifications = classifications;
        ClassificationFeatures = classificationFeatures;

        // A missing entity name or field path is stored as empty, so the wildcard rows can be
        // looked up by literal empty names.
        _scopes = classifications
            .GroupBy(rule => (rule.EntityName ?? string.Empty, rule.FieldPath ?? string.Empty))
            .ToDictionary(group => group.Key, group => group.First());
        // Only rows with entity, path and classification all set feed the two
        // explicit-classification indexes, so a wildcard or default-only row never counts as a
        // configured field or shows up in GetConfiguredFieldPaths.
        var namedRules = classifications
            .Where(rule => !string.IsNullOrEmpty(rule.EntityName) &&
                           !string.IsNullOrEmpty(rule.FieldPath) &&
                           !string.IsNullOrEmpty(rule.Classification))
            .ToList();

        // When several rows share an entity and path, the first in load order wins; later
        // duplicates are ignored without error.
        _classificationByField = namedRules
            .GroupBy(rule => (rule.EntityName, rule.FieldPath))
            .ToDictionary(group => group.Key, group => group.First().Classification);

        // Path matching here is ordinal and case-sensitive, while feature ids below compare
        // case-insensitively.
        _configuredPathsByEntity = namedRules
            .GroupBy(rule => rule.EntityName, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => new HashSet<string>(group.Select(rule => rule.FieldPath), StringComparer.Ordinal),
                StringComparer.Ordinal);

        // Two scopes grant a classification a feature: one granted to every entity (EntityName
        // empty) and one granted only on a specific entity. They are kept apart here and
        // merged per field in GetGrantedFeatures. The wildcard scope is looked up by literal empty
        // entity name; no second rules collection is needed.
        _featuresByGrant = classificationFeatures
            .Where(grant => !string.IsNullOrEmpty(grant.Classification) && !string.IsNullOrEmpty(grant.FeatureId))
            .GroupBy(grant => (grant.Classification, grant.Operation, grant.EntityName ?? string.Empty))
            .ToDictionary(
                group => group.Key,
                group => new HashSet<string>(group.Select(grant => grant.FeatureId), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The tenant this snapshot was loaded for.</summary>
    public string TenantId { get; }

    /// <summary>The tenant's policy version at load time.</summary>
    public long Version { get; }

    /// <summary>When the snapshot was materialized on this node.</summary>
    public DateTime LoadedAt { get; }

    /// <summary>The tenant's field classification rules.</summary>
    public IReadOnlyCollection<FieldClassification> Classifications { get; }

    /// <summary>
    /// The tenant's classification to feature mappings, which may be scoped to one entity or
    /// granted across all of them.
    /// </summary>
    public IReadOnlyCollection<FieldClassificationFeature> ClassificationFeatures { get; }

    /// <summary>
    /// A snapshot with no rules. Shaping on it denies every classified field, which is the correct
    /// posture when the tenant has no policy at all or when the load failed.
    /// </summary>
    public static FieldPolicySnapshot Empty(string tenantId) => new(
        tenantId,
        0,
        Array.Empty<FieldClassification>(),
        Array.Empty<FieldClassificationFeature>());

    /// <summary>
    /// The classification a field is explicitly configured with, or <c>null</c> when the tenant
    /// has no row for it.
    /// </summary>
    public string? GetConfiguredClassification(string? entityName, string? fieldPath)
        => _classificationByField.TryGetValue((entityName, fieldPath), out var classification)
            ? classification
            : null;

    /// <summary>
    /// Every classified-field path the tenant has configured for an entity.
    ///
    /// A path counted here is one the tenant has a row for, regardless of whether that row says
    /// <c>Public</c> or <c>Restricted</c>.
    /// </summary>
    public IReadOnlyCollection<string> GetConfiguredFieldPaths(string entityName)
        => _configuredPathsByEntity.TryGetValue(entityName, out var paths) ? paths : new HashSet<string>();

    /// <summary>
    /// Every feature that grants a classification for an operation on an entity, across both
    /// feature-rule scopes: the one granted to all entities (empty <c>EntityName</c>) and the one
    /// granted only on this entity. The two are not interchangeable, so both are consulted.
    /// </summary>
    public IReadOnlyCollection<string> GetGrantedFeatures(string classification, FieldOperation operation, string entityName)
    {
        // A null or empty classification can never match a grant, because grants without a
        // classification were filtered out at build time.
        if (string.IsNullOrEmpty(classification))
        {
            return Array.Empty<string>();
        }

        var hasWildcard = _featuresByGrant.TryGetValue(
            (classification, operation, string.Empty),
            out var wildcard);
        var hasEntity = _featuresByGrant.TryGetValue(
            (classification, operation, entityName),
            out var entityScoped);

        // When only one scope has grants, its stored set is returned directly, with no copy.
        // Callers must treat the result as read-only, or they would change the snapshot for every
        // later lookup.
        if (hasWildcard && !hasEntity)
        {
            return wildcard!;
        }
        if (hasEntity && !hasWildcard)
        {
            return entityScoped!;
        }
        // Reaching here without a wildcard means neither scope had grants.
        if (!hasWildcard)
        {
            return Array.Empty<string>();
        }

        // Both scopes are present, so a new set is built; for example {A,b} from the wildcard and
        // {B,c} on the entity give {A,b,c}, since ids differ only by case.
        var combined = new HashSet<string>(wildcard!, StringComparer.OrdinalIgnoreCase);
        combined.UnionWith(entityScoped!);
        return combined;
    }

    /// <summary>
    /// Whether a field must be configured before the Read/Create/Update features it is
    /// classified against are enforced on it.
    ///
    /// Resolution is most-specific-wins: the field's own row, then the entity's wildcard row
    /// (empty <c>FieldPath</c>), then the tenant-wide wildcard row (empty entity and path). The
    /// first row that carries the flag wins. The default is <c>true</c>.
    /// </summary>
    public bool IsConfigurationRequired(string? entityName, string? fieldPath)
    {
        // A row that exists but leaves Enabled null does not stop resolution; it falls through to
        // the broader scope.
        if (_scopes.TryGetValue((entityName, fieldPath), out var scoped) && scoped.Enabled.HasValue)
        {
            return scoped.Enabled.Value;
        }

        if (_scopes.TryGetValue((entityName, string.Empty), out var entityDefault) && entityDefault.Enabled.HasValue)
        {
            return entityDefault.Enabled.Value;
        }

        if (_scopes.TryGetValue((string.Empty, string.Empty), out var tenantDefault) && tenantDefault.Enabled.HasValue)
        {
            return tenantDefault.Enabled.Value;
        }

        // With no row carrying the flag, configuration is required.
        return true;
    }

    /// <summary>
    /// The classification assigned to a classified field when no explicit configured classification
    /// row exists.
    ///
    /// Resolution is most-specific-wins and uses exactly the same [Entity, FieldPath],
    /// [Entity, ""], and [Empty, Empty] scopes as <see cref="IsConfigurationRequired"/>. The first
    /// matching row that carries a <c>DefaultClassification</c> wins; there is deliberately no
    /// hard-coded fallback here, so an unresolved miss remains a miss.
    /// </summary>
    public string? GetDefaultClassification(string? entityName, string? fieldPath)
    {
        if (_scopes.TryGetValue((entityName, fieldPath), out var scoped) && !string.IsNullOrEmpty(scoped.DefaultClassification))
        {
            return scoped.DefaultClassification;
        }

        if (_scopes.TryGetValue((entityName, string.Empty), out var entityDefault) && !string.IsNullOrEmpty(entityDefault.DefaultClassification))
        {
            return entityDefault.DefaultClassification;
        }

        // The tenant row, like the two narrower scopes, answers only with a non-empty value.
        return _scopes.TryGetValue((string.Empty, string.Empty), out var tenantDefault)
               && !string.IsNullOrEmpty(tenantDefault.DefaultClassification)
            ? tenantDefault.DefaultClassification
            : null;
    }
}
