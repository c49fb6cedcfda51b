/*
 * Stamps entities for insert, synchronously or asynchronously, and adds audit fields to update
 * definitions, returning the extended update.
 */
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

public interface IEntityStamper
{
    void StampForInsert(EntityBase entity);
    ValueTask StampForInsertAsync(EntityBase entity, CancellationToken cancellationToken = default);
    UpdateDefinition<T> AppendAuditFields<T>(UpdateDefinition<T> update);
}
