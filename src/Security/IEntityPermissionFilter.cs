/*
 * Lists the kinds of permission and narrows MongoDB filters by a chosen permission, with one
 * overload that takes the entity type explicitly.
 */
using System;
using MongoDB.Driver;

namespace MongoDbRepositories.Security;

public enum EntityPermission
{
    Read   = 0,
    Write  = 1,
    Update = 2,
    Delete = 3
}

public interface IEntityPermissionFilter
{
    FilterDefinition<T> Apply<T>(FilterDefinition<T> filterDefinition, EntityPermission permission);
    FilterDefinition<T> Apply<T>(FilterDefinition<T> filterDefinition, EntityPermission permission, Type entityType);
}
