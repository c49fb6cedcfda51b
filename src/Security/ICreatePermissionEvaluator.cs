/*
 * Decides whether a caller may create an entity by matching the caller's roles or user id against
 * the entity's allowed writers.
 */
using System.Collections.Generic;

namespace MongoDbRepositories.Security;

public interface ICreatePermissionEvaluator
{
    CreatePermissionDecision Evaluate(
        string entityName,
        string[] rolesAllowedToWrite,
        string[] idsAllowedToWrite,
        IReadOnlyCollection<string> callerRoles,
        string callerUserId);
}
