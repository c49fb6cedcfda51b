/*
 * Checks asynchronously that an entity type may be created, and returns no result value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MongoDbRepositories.Security;

public interface ICreatePermissionGuard
{
    ValueTask EnsureCanCreateAsync(Type entityType, CancellationToken cancellationToken = default);
}
