/*
 * Chooses whether unrestricted access is blocked or allowed, and Block is the zero default.
 */
namespace MongoDbRepositories.Policy;

public enum UnrestrictedAccessPolicy
{
    Block   = 0,
    Allow = 1,
}
