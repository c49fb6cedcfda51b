/*
 * Translates each of the four permission kinds into the name of its matching property on
 * EntityBase, with one method for the role list and one for the id list, so update definitions and
 * filters can name the field as a string. Using nameof keeps these names in step if a property is
 * renamed.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Security;

/// <summary>
/// Maps an <see cref="EntityPermission"/> to the row-level-security field pair on
/// <c>EntityBase</c>.
/// </summary>
public static class EntityPermissionFields
{
    /// <summary>
    /// A value outside Read, Write, Update and Delete, such as an integer cast to the enum, throws
    /// ArgumentOutOfRangeException rather than returning a name.
    /// </summary>
    public static string Roles(EntityPermission permission) => permission switch
    {
        EntityPermission.Read => nameof(EntityBase.RolesAllowedToRead),
        EntityPermission.Write => nameof(EntityBase.RolesAllowedToWrite),
        EntityPermission.Update => nameof(EntityBase.RolesAllowedToUpdate),
        EntityPermission.Delete => nameof(EntityBase.RolesAllowedToDelete),
        _ => throw new ArgumentOutOfRangeException(nameof(permission), permission, null),
    };

    public static string Ids(EntityPermission permission) => permission switch
    {
        EntityPermission.Read => nameof(EntityBase.IdsAllowedToRead),
        EntityPermission.Write => nameof(EntityBase.IdsAllowedToWrite),
        EntityPermission.Update => nameof(EntityBase.IdsAllowedToUpdate),
        EntityPermission.Delete => nameof(EntityBase.IdsAllowedToDelete),
        _ => throw new ArgumentOutOfRangeException(nameof(permission), permission, null),
    };
}
