using System.Collections.Concurrent;
using System.Linq.Expressions;
using FinMongoDbDataContext.Helper;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using MongoDbRepositories.Policy;

namespace MongoDbRepositories;

/// <summary>
/// Most members take an optional applyRowLevelSecurity flag. Null leaves the choice of row security
/// to the implementation; true or false sets it for that one call.
/// </summary>
public interface IMongoDbRepository
{
    Task InsertOneAsync<T>(T data, CancellationToken cancellationToken = default);
    void InsertOne<T>(T data);
    Task InsertManyAsync<T>(IEnumerable<T> data, CancellationToken cancellationToken = default);
    void InsertMany<T>(IEnumerable<T> data);
    /// <summary>
    /// Update and delete calls return a long, which lets callers check how many documents the call
    /// touched.
    /// </summary>
    Task<long> UpdateOneAsync<T>(FilterDefinition<T> filterDefinition, UpdateDefinition<T> update, UpdateOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> UpdateOneAsync<T>(Expression<Func<T, bool>> expression, UpdateDefinition<T> update, UpdateOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload takes a whole entity rather than an update definition. The filter expression
    /// picks which document to change.
    /// </summary>
    Task<long> UpdateOneAsync<T>(Expression<Func<T, bool>> expression, T entity, UpdateOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Field updates passed as a name-to-value map. Keys are field names, so a misspelt key names a
    /// field the typed overloads would not allow.
    /// </summary>
    Task<long> UpdateOneAsync<T>(Expression<Func<T, bool>> expression, IDictionary<string, object> updates, UpdateOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> UpdateManyAsync<T>(FilterDefinition<T> filterDefinition, UpdateDefinition<T> update, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> UpdateManyAsync<T>(Expression<Func<T, bool>> expression, UpdateDefinition<T> update, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> UpdateManyAsync<T>(Expression<Func<T, bool>> expression, IDictionary<string, object> updates, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> DeleteOneAsync<T>(FilterDefinition<T> filterDefinition, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> DeleteOneAsync<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous twins block the calling thread and take no cancellation token.
    /// </summary>
    long DeleteOne<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null);
    Task<long> DeleteManyAsync<T>(FilterDefinition<T> filterDefinition, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> DeleteManyAsync<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    long DeleteMany<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null);
    long GetCountByFilterDefinition<T>(FilterDefinition<T> filterDefinition, bool? applyRowLevelSecurity = null);
    long GetDocumentCount<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null);
    Task<long> GetCountByFilterDefinitionAsync<T>(FilterDefinition<T> filterDefinition, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> GetDocumentCountAsync<T>(Expression<Func<T, bool>> expression, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Existence checks take FindOptions like the find calls, so options given here reach the same
    /// kind of query.
    /// </summary>
    bool Exists<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    Task<bool> ExistsAsync<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    T? FindOne<T>(FilterDefinition<T> filterDefinition, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    T? FindOne<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    Task<T?> FindOneAsync<T>(FilterDefinition<T> filterDefinition, FindOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<T?> FindOneAsync<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    List<T> Find<T>(FilterDefinition<T> filterDefinition, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    List<T> Find<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    Task<List<T>> FindAsync<T>(FilterDefinition<T> filterDefinition, FindOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<T>> FindAsync<T>(Expression<Func<T, bool>> expression, FindOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<T>> FindWithOptionAsync<T>(FilterDefinition<T> filterDefinition, FindOptions<T, T>? findOptions = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<T>> FindWithOptionAsync<T>(Expression<Func<T, bool>> expression, FindOptions<T, T>? findOptions = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    List<T> FindAll<T>(bool? applyRowLevelSecurity = null);
    Task<List<T>> FindAllAsync<T>(bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    List<TResult> FindWithProjection<T, TResult>(FilterDefinition<T> filterDefinition, ProjectionDefinition<T, TResult>? projectionDefinition = null, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    List<TResult> FindWithProjection<T, TResult>(Expression<Func<T, bool>> expression, ProjectionDefinition<T, TResult>? projectionDefinition = null, FindOptions? options = null, bool? applyRowLevelSecurity = null);
    Task<List<TResult>> FindWithProjectionAsync<T, TResult>(FilterDefinition<T> filterDefinition, ProjectionDefinition<T, TResult>? projectionDefinition = null, FindOptions<T, TResult>? findOptions = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<TResult>> FindWithProjectionAsync<T, TResult>(Expression<Func<T, bool>> expression, Expression<Func<T, TResult>>? projectionExpression = null, FindOptions<T, TResult>? findOptions = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page and a total together, so a caller can build paging controls from one call.
    /// </summary>
    Task<(List<T> Items, long Total)> FindPagedAsync<T>(FilterDefinition<T> filterDefinition, int page, int pageSize, SortDefinition<T>? sort = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Groups matching documents by fieldName. categoryName is a separate string argument used for
    /// the result documents.
    /// </summary>
    List<BsonDocument> GetDistinctCountByField<T>(FilterDefinition<T> filterDefinition, string fieldName, string categoryName, bool? applyRowLevelSecurity = null);
    List<BsonDocument> GetDistinctCountByField<T>(Expression<Func<T, bool>> expression, string fieldName, string categoryName, bool? applyRowLevelSecurity = null);
    Task<List<BsonDocument>> GetDistinctCountByFieldAsync<T>(FilterDefinition<T> filterDefinition, string fieldName, string categoryName, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<BsonDocument>> GetDistinctCountByFieldAsync<T>(Expression<Func<T, bool>> expression, string fieldName, string categoryName, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an open cursor rather than a list. The caller owns it and must dispose it.
    /// </summary>
    Task<IAsyncCursor<TField>> GetDistinctValueByFieldAsync<T, TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filterDefinition, DistinctOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<IAsyncCursor<TField>> GetDistinctValueByFieldAsync<T, TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> expression, DistinctOptions? options = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    Task<decimal?> AggregateSumAsync<T>(Expression<Func<T, bool>> filterExpression, Expression<Func<T, decimal?>> sumExpression, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sums decimals per group key. Each group's sum is nullable, matching the single-sum overload.
    /// </summary>
    Task<Dictionary<TKey, decimal?>> AggregateGroupedSumAsync<T, TKey>(Expression<Func<T, bool>> filterExpression, Expression<Func<T, decimal>> sumExpression, Expression<Func<T, TKey>> groupByExpression, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a fluent pipeline for the caller to extend. Options and the row security flag are
    /// set here, before any stages are added.
    /// </summary>
    IAggregateFluent<T> Aggregate<T>(bool? applyRowLevelSecurity = null, AggregateOptions? options = null);

    /// <summary>
    /// Ordered defaults to true: with the driver's ordered semantics, the first failing model stops
    /// the rest.
    /// </summary>
    Task<BulkWriteOutcome> BulkWriteAsync<T>(IEnumerable<WriteModel<T>> models, bool ordered = true, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Untyped access by collection name. Skip and limit are nullable, so leaving them null applies
    /// neither.
    /// </summary>
    Task<List<BsonDocument>> FindBsonAsync(string collectionName, FilterDefinition<BsonDocument> filterDefinition, BsonDocument? projection = null, SortDefinition<BsonDocument>? sort = null, int? skip = null, int? limit = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<BsonDocument?> FindOneBsonAsync(string collectionName, FilterDefinition<BsonDocument> filterDefinition, BsonDocument? projection = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the typed paged call, sort is required here, so the order of pages is always stated
    /// by the caller.
    /// </summary>
    Task<(List<BsonDocument> Items, long Total)> FindBsonPagedAsync(string collectionName, FilterDefinition<BsonDocument> filterDefinition, BsonDocument? projection, SortDefinition<BsonDocument> sort, int page, int pageSize, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The pipeline is raw BSON stages that run against the named collection.
    /// </summary>
    Task<List<BsonDocument>> AggregateBsonAsync(string collectionName, IEnumerable<BsonDocument> pipeline, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    RepositoryQuery<T> Query<T>(bool? applyRowLevelSecurity = null);

    /// <summary>
    /// expectedCount is compared with the number of matches, so callers pass how many documents
    /// they require.
    /// </summary>
    Task<bool> ExistsAllAsync<T>(Expression<Func<T, bool>> expression, int expectedCount, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<TResult>> AggregateAsync<T, TResult>(IEnumerable<BsonDocument> pipeline, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    Task<(List<TResult> Items, long Total)> FindPagedWithProjectionAsync<T, TResult>(FilterDefinition<T> filterDefinition, ProjectionDefinition<T, TResult> projection, int page, int pageSize, SortDefinition<T>? sort = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// fields names the fields to return. Those left out come back unset on the typed result.
    /// </summary>
    Task<List<T>> FindWithFieldsAsync<T>(FilterDefinition<T> filterDefinition, string[] fields, SortDefinition<T>? sort = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<List<T>> FindWithFieldsAsync<T>(Expression<Func<T, bool>> expression, string[] fields, SortDefinition<T>? sort = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<T?> FindOneWithFieldsAsync<T>(Expression<Func<T, bool>> expression, string[] fields, SortDefinition<T>? sort = null, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a bool, unlike UpsertManyAsync, which returns a count.
    /// </summary>
    Task<bool> UpsertAsync<T>(T entity, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> UpsertManyAsync<T>(IEnumerable<T> entities, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    Task SaveAsync<T>(T entity, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task SaveManyAsync<T>(IEnumerable<T> entities, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// many switches between affecting one matching document and all of them. The default is one.
    /// </summary>
    Task<long> SoftDeleteAsync<T>(FilterDefinition<T> filterDefinition, bool many = false, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> SoftDeleteAsync<T>(Expression<Func<T, bool>> expression, bool many = false, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> RestoreAsync<T>(FilterDefinition<T> filterDefinition, bool many = false, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);
    Task<long> RestoreAsync<T>(Expression<Func<T, bool>> expression, bool many = false, bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// GetCollection returns the driver collection directly, so calls on it are outside the
    /// repository's own methods.
    /// </summary>
    IMongoCollection<T> GetCollection<T>();

    /// <summary>
    /// A reason must be given to get a collection outside the restrictions the other members apply.
    /// </summary>
    IMongoCollection<T> GetUnrestrictedCollection<T>(string reason);
}
