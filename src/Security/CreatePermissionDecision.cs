namespace MongoDbRepositories.Security;

/// <summary>
/// The result of evaluating whether a caller may create an entity.
/// </summary>
public readonly record struct CreatePermissionDecision(
    CreatePermissionOutcome Outcome,
    string? Reason);
