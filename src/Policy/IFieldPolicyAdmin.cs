using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;
using System.Collections.Concurrent;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Entry points for authoring field policy.
/// </summary>
public interface IFieldPolicyAdmin
{
    Task<IReadOnlyList<FieldPolicyView>> DescribeAsync(string entityName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the feature ids to evaluate as an argument, so a permission can be explained for any
    /// feature set, not only the caller's.
    /// </summary>
    Task<EffectivePermissionView> ExplainAsync(
        string entityName,
        FieldOperation operation,
        IReadOnlySet<string> featureIds,
        CancellationToken cancellationToken = default);
    Task<FieldPolicyChangeResult> SetFieldClassificationAsync(
        string entityName,
        string fieldPath,
        string classification,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// entityName is optional; null leaves the grant unscoped to any one entity.
    /// </summary>
    Task<FieldPolicyChangeResult> GrantClassificationToFeatureAsync(
        string classification,
        string featureId,
        FieldOperation operation,
        string? entityName = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// enabled is nullable, so a call can pass no value for it.
    /// </summary>
    Task<FieldPolicyChangeResult> SetScopeAsync(
        string entityName,
        string fieldPath,
        bool? enabled,
        string? defaultClassification = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the policy for one entity.
    /// </summary>
    Task<FieldPolicyChangeResult> ApplyEntityPolicyAsync(EntityPolicyDocument document, CancellationToken cancellationToken = default);
    /// <summary>
    /// The export pairs with ApplyEntityPolicyAsync, which replaces an entity's whole policy rather
    /// than merging into it.
    /// </summary>
    Task<EntityPolicyDocument> ExportEntityPolicyAsync(string entityName, CancellationToken cancellationToken = default);
}
