using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Read and version access to tenant field policy.
/// </summary>
public interface IFieldPolicyStore
{
    /// <summary>
    /// Returns the tenant's whole policy snapshot at once, the same type the mask compiler
    /// consumes.
    /// </summary>
    ValueTask<FieldPolicySnapshot> GetAsync(string tenantId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the new version number, a long.
    /// </summary>
    Task<long> BumpVersionAsync(string tenantId, CancellationToken cancellationToken = default);
}
