/*
 * Narrows find queries by row-level security for the calling user, keeping the security context
 * provider and options that the permission logic reads. A type counts as permissioned only when it
 * is assignable to EntityBase, a test that CreatePermissionGuard and EntityStamper also use to
 * skip unsecured types.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

/// <summary>
/// Applies row-level-security permission filters to find queries.
/// </summary>
public partial class EntityPermissionFilter : IEntityPermissionFilter
{
    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<EntityPermissionFilter> _logger;

    public EntityPermissionFilter(
        ISecurityContextProvider securityContextProvider,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<EntityPermissionFilter> logger)
    {
        _securityContextProvider = securityContextProvider;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>True when the type is subject to row-level security at all.</summary>
    public static bool IsPermissionedEntity(Type type) =>
        typeof(EntityBase).IsAssignableFrom(type);

    /// <summary>
    /// The type passed on is typeof(T), fixed at compile time, so a filter typed as a base class is
    /// judged by that base type rather than by the stored documents' runtime types.
    /// </summary>
    public FilterDefinition<T> Apply<T>(FilterDefinition<T> filterDefinition, EntityPermission permission)
    {
        return Apply(filterDefinition, permission, typeof(T));
    }
}
