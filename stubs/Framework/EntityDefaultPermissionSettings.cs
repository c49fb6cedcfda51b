// Stand-in for the framework's row-level-security settings document
// (SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts), which no registry serves.
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

/// <summary>
/// One entity's default permissions in a tenant, stored in the collection
/// <c>EntityDefaultPermissionSettingss</c>; its allow-lists are the entity's defaults.
/// </summary>
public class EntityDefaultPermissionSettings : EntityBase
{
    public string EntityName { get; set; } = string.Empty;
}
