/*
 * Looks up default permission settings by tenant and entity name asynchronously, and the nullable
 * result allows for none.
 */
using System.Threading;
using System.Threading.Tasks;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

public interface IEntityDefaultPermissionSettingsProvider
{
    ValueTask<EntityBase?> GetAsync(
        string tenantId,
        string entityName,
        CancellationToken cancellationToken = default);
}
