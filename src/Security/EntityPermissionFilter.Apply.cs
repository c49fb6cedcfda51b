using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

public partial class EntityPermissionFilter
{
    /// <summary>
    /// A filter no document passes: <c>_id</c> in an empty list. Raw BSON, so it renders the same
    /// for a typed entity and for <see cref="BsonDocument"/>.
    /// </summary>
    private static readonly BsonDocument MatchNothing =
        new("_id", new BsonDocument("$in", new BsonArray()));

    /// <summary>
    /// ANDs the caller's filter with the tenant of the security context and the permission
    /// condition: one of the caller's roles in the permission's role list, or its user id in the
    /// permission's id list. A caller holding a system role needs only the tenant condition.
    /// </summary>
    public FilterDefinition<T> Apply<T>(FilterDefinition<T> filterDefinition, EntityPermission permission, Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        var filter = filterDefinition ?? Builders<T>.Filter.Empty;
        // Types without the permission fields, and those that hold security data themselves, are
        // read as the caller asked.
        if (!IsPermissionedEntity(entityType) || _options.IsUnsecured(entityType))
        {
            return filter;
        }

        SecurityContext context;
        try
        {
            context = _securityContextProvider.GetSecurityContext();
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                e,
                "Security context could not be read while filtering {Entity} for {Permission}; {Outcome}.",
                entityType.Name,
                permission,
                _options.FailOpenOnSecurityContextFailure ? "the filter is left unsecured" : "nothing will match");
            return _options.FailOpenOnSecurityContextFailure
                ? filter
                : new BsonDocumentFilterDefinition<T>(MatchNothing);
        }

        var builder = Builders<T>.Filter;
        var tenant = builder.Eq(nameof(EntityBase.TenantId), context.TenantId);
        var roles = context.Roles?.ToArray() ?? [];

        if (roles.Any(_options.SystemRoles.Contains))
        {
            return builder.And(filter, tenant);
        }

        var allowed = builder.AnyIn(EntityPermissionFields.Roles(permission), roles);
        if (!string.IsNullOrEmpty(context.UserId))
        {
            allowed = builder.Or(allowed, builder.AnyEq(EntityPermissionFields.Ids(permission), context.UserId));
        }

        return builder.And(filter, tenant, allowed);
    }
}
