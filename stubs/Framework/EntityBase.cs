// Stand-in for the framework's EntityBase (SeliseBlocks.Genesis.Framework.PDS.Entity), which no
// registry serves: the members src/ reads and writes, with ItemId stored as the document's _id.
using MongoDB.Bson.Serialization.Attributes;

namespace SeliseBlocks.Genesis.Framework.PDS.Entity;

/// <summary>
/// Base of every secured document: identity, tenant, audit fields and the row-level-security
/// allow-lists.
/// </summary>
[BsonIgnoreExtraElements(Inherited = true)]
public abstract class EntityBase
{
    [BsonId]
    public string ItemId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public DateTime CreateDate { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime LastUpdateDate { get; set; }
    public string? LastUpdatedBy { get; set; }
    public string? Language { get; set; }
    public string[]? Tags { get; set; }
    public bool IsMarkedToDelete { get; set; }
    public string[] RolesAllowedToRead { get; set; } = [];
    public string[] RolesAllowedToWrite { get; set; } = [];
    public string[] RolesAllowedToUpdate { get; set; } = [];
    public string[] RolesAllowedToDelete { get; set; } = [];
    public string[] IdsAllowedToRead { get; set; } = [];
    public string[] IdsAllowedToWrite { get; set; } = [];
    public string[] IdsAllowedToUpdate { get; set; } = [];
    public string[] IdsAllowedToDelete { get; set; } = [];
}
