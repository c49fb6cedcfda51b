// Stand-in for the framework's row-level-security settings repository
// (SeliseBlocks.Genesis.Framework.RowLevelSecurity), which no registry serves.
using FinMongoDbDataContext;
using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

namespace SeliseBlocks.Genesis.Framework.RowLevelSecurity;

/// <summary>
/// Reads the settings document of an entity from the current tenant's database.
/// </summary>
public class RowLevelSecurityRepository(
    ISecurityContextProvider securityContextProvider,
    IFinMongoDbDataContextProvider dataContextProvider) : IRowLevelSecurityRepository
{
    public const string CollectionName = nameof(EntityDefaultPermissionSettings) + "s";

    public async Task<EntityDefaultPermissionSettings?> GetSettingsAsync(string entityName)
    {
        var tenantId = securityContextProvider.GetSecurityContext().TenantId;
        var collection = dataContextProvider.GetTenantDataContext(tenantId)
            .GetCollection<EntityDefaultPermissionSettings>(CollectionName);
        return await collection
            .Find(settings => settings.EntityName == entityName && !settings.IsMarkedToDelete)
            .FirstOrDefaultAsync();
    }
}
