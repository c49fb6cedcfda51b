/*
 * Modes for create-permission checks, where Off is zero and so the default.
 */
namespace MongoDbRepositories.Security;

public enum CreatePermissionMode
{
    Off = 0,
    Shadow = 1,
    Enforce = 2,
}
