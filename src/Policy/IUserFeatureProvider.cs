/*
 * Supplies a set of feature ids without taking a user argument, plus a flag that marks a
 * privileged bypass.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy;

public interface IUserFeatureProvider
{
    ValueTask<IReadOnlySet<string>> GetFeatureIdsAsync(CancellationToken cancellationToken = default);
    bool IsPrivilegedBypass { get; }
}
