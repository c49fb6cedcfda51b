/*
 * Holds the settings the repository services read. These cover collection naming, default query
 * behaviour, field-level and create-permission security, cache and polling intervals, and which
 * types bypass security. Defaults are set inline, so an instance built without any configuration
 * already has usable values.
 */
using System.Reflection;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;

namespace MongoDbRepositories;

public class MongoDbRepositoryOptions
{
    /// <summary>
    /// The default appends an s to the type's short name, so a type Order maps to the collection
    /// Orders.
    /// </summary>
    public Func<Type, string> CollectionNameResolver { get; set; } = static type => $"{type.Name}s";

    public ISet<Type> SingularCollectionTypes { get; set; } = new HashSet<Type>();

    public bool ExcludeSoftDeletedByDefault { get; set; }

    public bool ApplyRowLevelSecurityByDefault { get; set; } = true;

    public bool StampAuditFieldsOnUpdate { get; set; } = true;

    public bool SeedCreatorPermissionsOnInsert { get; set; } = true;

    public bool FailOpenOnSecurityContextFailure { get; set; }

    public bool EnableFieldLevelSecurity { get; set; }

    public FieldSecurityMode FieldSecurityMode { get; set; }

    public FieldWriteViolationBehaviour WriteViolation { get; set; }

    public UnrestrictedAccessPolicy UnrestrictedCollectionAccess { get; set; }

    public int MaxFieldDepth { get; set; } = 3;

    public IList<Assembly> EntityAssemblies { get; set; } = new List<Assembly>();

    /// <summary>
    /// Compared ordinally, so property names must match case exactly.
    /// </summary>
    public ISet<string> AlwaysReadableProperties { get; set; } =
        new HashSet<string>(StringComparer.Ordinal);

    public TimeSpan FeatureCacheTtl { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan ShadowLogInterval { get; set; } = TimeSpan.FromMinutes(5);

    public FeatureSourceOptions FeatureSource { get; set; } = new();

    public TimeSpan PolicyCacheTtl { get; set; } = TimeSpan.FromSeconds(60);

    public TimeSpan PolicyVersionPollInterval { get; set; } = TimeSpan.FromSeconds(10);

    public TimeSpan SettingsCacheTtl { get; set; } = TimeSpan.FromSeconds(60);

    public CreatePermissionMode CreatePermission { get; set; }

    public bool RefusePermissionFieldWrites { get; set; }

    /// <summary>
    /// Role names compare case-insensitively, so Admin or ADMIN both match the admin entry.
    /// </summary>
    public ISet<string> SystemRoles { get; set; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "admin", "tenantadmin", "tenantmanager" };

    public ISet<Type> UnsecuredTypes { get; set; } = new HashSet<Type>
    {
        typeof(FieldClassification),
        typeof(FieldClassificationFeature),
        typeof(FieldSecurityVersion),
        typeof(FieldSecurityAudit),
    };

    public ISet<string> UnsecuredTypeNames { get; set; } =
        new HashSet<string>(StringComparer.Ordinal) { "EntityDefaultPermissionSettings" };

    /// <summary>
    /// A type counts as unsecured if the exact type is listed or its short name, without namespace,
    /// is listed. A name match covers every type of that name in any namespace.
    /// </summary>
    public bool IsUnsecured(Type type) =>
        UnsecuredTypes.Contains(type) || UnsecuredTypeNames.Contains(type.Name);
}
