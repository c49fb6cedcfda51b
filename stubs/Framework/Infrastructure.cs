// Stand-in for the framework's infrastructure contracts (SeliseBlocks.Genesis.Framework.Infrastructure),
// which no registry serves: the security context, the key store and the row-level-security
// contracts that src/ calls, members called only.
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

namespace SeliseBlocks.Genesis.Framework.Infrastructure;

/// <summary>
/// Who is calling: tenant, user, session, roles and language.
/// </summary>
public class SecurityContext
{
    public string TenantId { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? SessionId { get; set; }
    public IEnumerable<string> Roles { get; set; } = [];
    public string? Language { get; set; }
}

public interface ISecurityContextProvider
{
    SecurityContext GetSecurityContext();
}

/// <summary>
/// A string key-value store shared by the services of one host.
/// </summary>
public interface IKeyStore
{
    Task<string?> GetValueAsync(string key);
    Task AddKeyAsync(string key, string value);
}

/// <summary>
/// Reads an entity's default-permission settings document in the current tenant.
/// </summary>
public interface IRowLevelSecurityRepository
{
    Task<EntityDefaultPermissionSettings?> GetSettingsAsync(string entityName);
}

/// <summary>
/// Turns permission-list entries from the settings into the roles and ids stored on a record.
/// The host hands an implementation in.
/// </summary>
public interface IRowLevelSecurityHandler
{
    string[] GetInterprettedRoles(string[] roles);
    string[] GetInterprettedIds(string[] ids);
}
