using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Read view of one field's rule: enough to render it in a UI.
/// </summary>
public sealed record FieldPolicyView(
    string FieldPath,
    string PropertyPath,
    string Classification,
    FieldClassificationOrigin Origin,
    bool ConfigurationRequired,
    bool AlwaysReadable);

/// <summary>
/// Why a single column was or was not materialized. The way to debug "user X cannot see
/// field Y" without attaching a debugger.
/// </summary>
public sealed record FieldAccessExplanation(
    string FieldPath,
    string Classification,
    bool Allowed,
    string Reason,
    IReadOnlyCollection<string> GrantingFeatures);

/// <summary>Each field's access for one operation and set of features, as ExplainAsync reports it.</summary>
public sealed record EffectivePermissionView(
    string EntityName,
    FieldOperation Operation,
    long PolicyVersion,
    IReadOnlyList<FieldAccessExplanation> Fields);

/// <summary>
/// A problem with a field policy change. Structured rather than a bare string so the
/// management API can point a human at the exact offending rule.
/// </summary>
public sealed record FieldPolicyValidationError(string Target, string Message);

/// <summary>
/// Outcome of a policy write.
/// </summary>
public sealed class FieldPolicyChangeResult
{
    /// <summary>
    /// True when the change was applied.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;

    /// <summary>
    /// The resulting policy version.
    /// </summary>
    public long ResultingVersion { get; init; }

    /// <summary>
    /// Validation problems. Empty when <see cref="Succeeded"/> is true.
    /// </summary>
    public IReadOnlyList<FieldPolicyValidationError> Errors { get; init; } =
        Array.Empty<FieldPolicyValidationError>();
}
