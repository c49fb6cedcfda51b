/*
 * Result of a create-permission evaluation, where Allowed is zero and so the default.
 */
namespace MongoDbRepositories.Security;

public enum CreatePermissionOutcome
{
    Allowed = 0,
    Denied = 1,
    ConfigurationError = 2,
}
