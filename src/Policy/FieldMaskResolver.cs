using Microsoft.Extensions.Options;
using MongoDbRepositories.Fields;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Decides which columns the runtime materializes, by intersecting the tenant policy with
/// the caller's entitlements and taking the union over every classification they satisfy.
/// </summary>
public class FieldMaskResolver : IFieldMaskResolver
{
    private readonly IFieldPolicyStore _policyStore;
    private readonly IFieldMaskCompiler _compiler;
    private readonly IFieldSchemaProvider _schemaProvider;
    private readonly IUserFeatureProvider _featureProvider;
    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly MongoDbRepositoryOptions _options;

    /// <summary>
    /// Creates a new instance of <see cref="FieldMaskResolver"/>.
    /// </summary>
    public FieldMaskResolver(
        IFieldPolicyStore policyStore,
        IFieldMaskCompiler compiler,
        IFieldSchemaProvider schemaProvider,
        IUserFeatureProvider featureProvider,
        ISecurityContextProvider securityContextProvider,
        IOptions<MongoDbRepositoryOptions> options)
    {
        _policyStore = policyStore;
        _compiler = compiler;
        _schemaProvider = schemaProvider;
        _featureProvider = featureProvider;
        _securityContextProvider = securityContextProvider;
        _options = options.Value;
    }

    /// <inheritdoc/>
    public ValueTask<FieldMask> ResolveAsync<T>(FieldOperation operation, CancellationToken cancellationToken = default)
        => ResolveAsync(typeof(T), operation, cancellationToken);

    /// <inheritdoc/>
    public async ValueTask<FieldMask> ResolveAsync(
        Type entityType,
        FieldOperation operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        // Every call resolves afresh against the current policy snapshot and the caller's
        // features.
        return await ComputeAsync(entityType, operation, cancellationToken);
    }

    private async ValueTask<FieldMask> ComputeAsync(
        Type entityType,
        FieldOperation operation,
        CancellationToken cancellationToken)
    {
        // The field count is taken first because every return path, including the all and none
        // masks, is sized to the entity's schema.
        var fieldCount = _schemaProvider.For(entityType).Count;

        // Governance off: the repositories behave exactly as they did before this feature
        // existed. Nothing is masked, nothing is resolved.
        if (!_options.EnableFieldLevelSecurity)
        {
            return FieldMask.All(fieldCount);
        }

        // The bypass is checked before the tenant lookup, so a privileged caller gets full access
        // even with no tenant in the security context.
        if (_featureProvider.IsPrivilegedBypass)
        {
            return FieldMask.All(fieldCount);
        }

        string tenantId;
        try
        {
            tenantId = _securityContextProvider.GetSecurityContext().TenantId;
        }
        catch (Exception)
        {
            // A throwing security context is treated like a missing tenant, so the check below
            // fails closed instead of letting the exception escape.
            tenantId = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(tenantId))
        {
            // An unauthenticated caller must not silently receive full access just because
            // the feature is on. Fail closed: no columns materialized.
            return FieldMask.None(fieldCount);
        }

        var snapshot = await _policyStore.GetAsync(tenantId, cancellationToken);
        var compiled = _compiler.Compile(entityType, operation, snapshot);

        // When no bucket is conditional, the user's features are never fetched.
        if (compiled.IsUnconditional)
        {
            return compiled.UnconditionallyAllowed;
        }

        var userFeatures = await _featureProvider.GetFeatureIdsAsync(cancellationToken);

        // Start from the fields every caller may access; the buckets below only ever add to this,
        // never remove.
        var resolved = compiled.UnconditionallyAllowed;

        foreach (var bucket in compiled.Buckets)
        {
            // An empty grant list is skipped deliberately: a classification nobody holds a
            // feature for is not resolvable into access. Treating an empty conjunction as
            // "matches everyone" would fail open on a misconfigured policy.
            if (!bucket.GrantingFeatures.Any(userFeatures.Contains))
            {
                continue;
            }

            // Buckets are unioned: a field granted by any classification the caller satisfies is
            // allowed, even if another bucket for it is unmatched.
            resolved = resolved.Union(bucket.Fields);
        }

        return resolved;
    }
}
