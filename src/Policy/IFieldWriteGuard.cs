/*
 * Checks writes against field masks: update definitions, which come back as a returned definition,
 * whole entities on insert, and bare field paths for a named operation.
 */
using System.Collections.Generic;
using MongoDB.Driver;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

public interface IFieldWriteGuard
{
    UpdateDefinition<T> Enforce<T>(UpdateDefinition<T> update, in FieldMask writeMask, in FieldMask readMask);

    void EnforceInsert<T>(T entity, in FieldMask writeMask);

    void EnforceFieldPaths<T>(IEnumerable<string> fieldPaths, FieldOperation operation, in FieldMask mask);
}
