/*
 * Compiles, for one entity type and operation, a snapshot's classifications and grants into field
 * masks over that type's schema. Each field ends up in one of three places: unconditionally
 * allowed, in a bucket of its classification, or in the denied list. A classification that no
 * feature grants sends its fields to the denied list. Results are cached by tenant, snapshot
 * version, type and operation, so a changed snapshot version compiles afresh.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// One classification with every feature granted on it and the subtree it covers as a
/// mask.
/// </summary>
public sealed record ClassificationBucket(
    string Classification,
    FieldMask Fields,
    IReadOnlyCollection<string> GrantingFeatures);

/// <summary>
/// The compiled result for one entity and operation. Arity is the schema's field count, and every
/// mask is sized to it.
/// </summary>
public sealed class CompiledFieldPolicy
{
    public CompiledFieldPolicy(
        string entityName,
        FieldOperation operation,
        long policyVersion,
        int arity,
        FieldMask unconditionallyAllowed,
        IReadOnlyList<ClassificationBucket> buckets,
        IReadOnlyList<string> deniedWithoutClassification)
    {
        EntityName = entityName;
        Operation = operation;
        PolicyVersion = policyVersion;
        Arity = arity;
        UnconditionallyAllowed = unconditionallyAllowed;
        Buckets = buckets;
        DeniedWithoutClassification = deniedWithoutClassification;
    }

    public string EntityName { get; }
    public FieldOperation Operation { get; }
    public long PolicyVersion { get; }
    public int Arity { get; }
    public FieldMask UnconditionallyAllowed { get; }
    public IReadOnlyList<ClassificationBucket> Buckets { get; }
    public IReadOnlyList<string> DeniedWithoutClassification { get; }

    /// <summary>No classified field, so the operation behaves as it did before policy.</summary>
    public bool IsUnconditional => Buckets.Count == 0 && DeniedWithoutClassification.Count == 0;
}

/// <summary>
/// Compiles a snapshot + schema into masks.
/// </summary>
public class FieldMaskCompiler : IFieldMaskCompiler
{
    private readonly IFieldSchemaProvider _schemaProvider;
    private readonly MongoDbRepositoryOptions _options;
    /// <summary>
    /// Entries are never removed, so one compiled policy stays for each version ever compiled.
    /// </summary>
    private readonly ConcurrentDictionary<CacheKey, CompiledFieldPolicy> _cache = new();

    public FieldMaskCompiler(
        IFieldSchemaProvider schemaProvider,
        IOptions<MongoDbRepositoryOptions> options)
    {
        _schemaProvider = schemaProvider;
        _options = options.Value;
    }

    public CompiledFieldPolicy Compile(Type entityType, FieldOperation operation, FieldPolicySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(entityType);
        ArgumentNullException.ThrowIfNull(snapshot);

        var key = new CacheKey(snapshot.TenantId, snapshot.Version, entityType, operation);
        // Under contention GetOrAdd may run Build more than once, but every caller receives the
        // single stored value.
        return _cache.GetOrAdd(key, _ => Build(entityType, operation, snapshot));
    }

    private CompiledFieldPolicy Build(Type entityType, FieldOperation operation, FieldPolicySnapshot snapshot)
    {
        var schema = _schemaProvider.For(entityType);
        var entityName = schema.EntityName;

        var unconditional = new List<int>();
        var byClassification = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var deniedFields = new List<string>();

        foreach (var field in schema.Fields)
        {
            // Always-readable fields skip classification for Read only. For Insert and Update they
            // go through the checks below.
            if (field.AlwaysReadable && operation == FieldOperation.Read)
            {
                unconditional.Add(field.Index);
                continue;
            }

            if (!snapshot.IsConfigurationRequired(entityName, field.FieldPath))
            {
                unconditional.Add(field.Index);
                continue;
            }

            // The snapshot's configured classification comes first, then the one declared on the
            // field, then the snapshot's default.
            var classification =
                snapshot.GetConfiguredClassification(entityName, field.FieldPath)
                ?? field.DeclaredClassification
                ?? snapshot.GetDefaultClassification(entityName, field.FieldPath);

            if (string.IsNullOrEmpty(classification))
            {
                deniedFields.Add(field.FieldPath);
                continue;
            }

            // Grouping is case-insensitive, so "PII" and "pii" form a single bucket.
            if (!byClassification.TryGetValue(classification, out var indices))
                byClassification[classification] = indices = new List<int>();
            indices.Add(field.Index);
        }

        var buckets = new List<ClassificationBucket>(byClassification.Count);

        foreach (var (classification, indices) in byClassification)
        {
            // Features are looked up per classification with the entity name, not per field.
            var granted = snapshot.GetGrantedFeatures(classification, operation, entityName);
            if (granted.Count == 0)
            {
                // A classification no feature grants cannot discharge its own conjunct.
                // Distinct from "unclassified": the operator attached something, and that
                // something authorizes nothing.
                foreach (var fieldIndex in indices)
                    deniedFields.Add(schema[fieldIndex].FieldPath);
                continue;
            }

            buckets.Add(new ClassificationBucket(
                classification,
                FieldMask.FromIndices(schema.Count, indices),
                granted));
        }

        // When every field is unconditional, All is used instead of building the mask from
        // indices.
        var mask = unconditional.Count == schema.Count
            ? FieldMask.All(schema.Count)
            : FieldMask.FromIndices(schema.Count, unconditional);

        return new CompiledFieldPolicy(
            entityName,
            operation,
            snapshot.Version,
            schema.Count,
            mask,
            buckets,
            deniedFields);
    }

    /// <summary>
    /// A record struct compares by value, so equal tenant, version, type and operation hit the same
    /// entry.
    /// </summary>
    private readonly record struct CacheKey(
        string TenantId,
        long Version,
        Type EntityType,
        FieldOperation Operation);
}
