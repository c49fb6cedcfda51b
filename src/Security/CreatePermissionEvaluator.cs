using Microsoft.Extensions.Options;

namespace MongoDbRepositories.Security;

/// <summary>
/// The pure decision. No data access — the caller supplies everything, which keeps it
/// cheap to test exhaustively.
/// </summary>
public sealed class CreatePermissionEvaluator(IOptions<MongoDbRepositoryOptions> options) : ICreatePermissionEvaluator
{
    private const string OwnerToken = "OWNER";

    private const string OwnerRoleToken = "OWNERROLE";

    /// <summary>
    /// Membership is tested with the set's own comparer, so whether system roles match
    /// case-insensitively depends on how the options built the set.
    /// </summary>
    private readonly ISet<string> _systemRoles = options.Value.SystemRoles;

    public CreatePermissionDecision Evaluate(
        string entityName,
        string[]? rolesAllowedToWrite,
        string[]? idsAllowedToWrite,
        IReadOnlyCollection<string> callerRoles,
        string? callerUserId)
    {
        // Null lists are treated as empty, so the guard's first pass with both lists null can only
        // succeed through a system role.
        var roles = rolesAllowedToWrite ?? [];
        var ids = idsAllowedToWrite ?? [];

        // A settings document carrying one of the template keywords cannot grant anything —
        // a create has no document for the keyword to stand for. Surface that rather than
        // evaluate a misconfiguration as a denial the caller cannot account for. A keyword
        // in the id list is the same fault.
        var reserved = FindReserved(roles) ?? FindReserved(ids);
        if (reserved is not null)
        {
            return new CreatePermissionDecision(
                CreatePermissionOutcome.ConfigurationError,
                $"The create permission settings for '{entityName}' contain the reserved token '{reserved}' " +
                $"in RolesAllowedToWrite or IdsAllowedToWrite. Reserved tokens are a template for documents and cannot grant create permission.");
        }

        // Role matching below is case-insensitive, but id matching is ordinal, so "User1" and
        // "user1" are different callers.
        IReadOnlyCollection<string> callers = callerRoles ?? [];

        // 1. Privileged roles pass before anything else.
        if (callers.Any(role => _systemRoles.Contains(role)))
        {
            return Allowed;
        }

        // 2. Role membership — case-insensitive.
        if (roles.Length > 0 && callers.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
        {
            return Allowed;
        }

        // 3. Ownership by ID — exact comparison.
        if (!string.IsNullOrEmpty(callerUserId) && ids.Contains(callerUserId, StringComparer.Ordinal))
        {
            return Allowed;
        }

        // Reason stays null on denial; the guard writes its own message for this outcome.
        return new CreatePermissionDecision(CreatePermissionOutcome.Denied, Reason: null);
    }

    private static CreatePermissionDecision Allowed => new(CreatePermissionOutcome.Allowed, null);

    /// <summary>
    /// Returns the first reserved keyword found, so a list holding both reports only the earlier
    /// one.
    /// </summary>
    private static string? FindReserved(string[] values) =>
        values.FirstOrDefault(v =>
            string.Equals(v, OwnerToken, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(v, OwnerRoleToken, StringComparison.OrdinalIgnoreCase));
}
