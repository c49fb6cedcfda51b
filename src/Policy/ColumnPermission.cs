using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Represents a column permission entity for storing column-level access control information.
/// </summary>
public class ColumnPermission
{
    public string ColumnName { get; set; }
    public string[] Permissions { get; set; }

}

/// <summary>
/// Represents an entity column permission.
/// </summary>
public class EntityColumnPermission : EntityBase
{
    /// <summary>
    /// EntityName identifies the entity this column policy applies to; it is not the name of this
    /// document type.
    /// </summary>
    public string EntityName { get; set; }
    public string[] Permissions { get; set; }
    public ColumnPermission[] Attributes { get; set; }
}
