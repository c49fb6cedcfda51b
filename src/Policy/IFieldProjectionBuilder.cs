/*
 * Turns a field mask for an entity type into MongoDB read projections, built fresh, as a raw BSON
 * document, or merged into a projection the caller already has.
 */
using System;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

public interface IFieldProjectionBuilder
{
    ProjectionDefinition<T> ForRead<T>(Type entityType, in FieldMask mask);

    BsonDocument BuildReadProjection(Type entityType, in FieldMask mask);

    ProjectionDefinition<T> Merge<T>(Type entityType, ProjectionDefinition<T> callerProjection, in FieldMask mask);

    /// <summary>
    /// This overload keeps the caller's result type TResult through the merge.
    /// </summary>
    ProjectionDefinition<T, TResult> Merge<T, TResult>(Type entityType, ProjectionDefinition<T, TResult> callerProjection, in FieldMask mask);

    void Verify<T, TResult>(Type entityType, Expression<Func<T, TResult>> projection, in FieldMask mask);
}
