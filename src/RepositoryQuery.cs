/*
 * Builds a read query against the repository as an immutable chain: each filtering, sorting or
 * paging call returns a new query and leaves the old one usable. The terminal async methods run
 * the query on the collection. Each of them first passes the accumulated filter through the
 * repository's read security, together with the row-level flag fixed at creation and the
 * soft-delete choice. Nothing reaches the server until a terminal method is awaited.
 */
using System.Linq.Expressions;
using MongoDB.Driver;

namespace MongoDbRepositories;

public sealed class RepositoryQuery<T>
{
    private readonly MongoDbRepository _repository;
    private readonly FilterDefinition<T> _filter;
    private readonly SortDefinition<T>? _sort;
    private readonly int? _skip;
    private readonly int? _limit;
    private readonly bool? _applyRowLevelSecurity;
    private readonly bool _includeSoftDeleted;

    /// <summary>
    /// Starts from an empty filter that matches every document, with no sort or paging and no
    /// request for soft-deleted documents. A null row-level flag is passed to the repository
    /// unchanged.
    /// </summary>
    internal RepositoryQuery(MongoDbRepository repository, bool? applyRowLevelSecurity)
        : this(repository, Builders<T>.Filter.Empty, null, null, null, applyRowLevelSecurity, false)
    {
    }

    private RepositoryQuery(
        MongoDbRepository repository,
        FilterDefinition<T> filter,
        SortDefinition<T>? sort,
        int? skip,
        int? limit,
        bool? applyRowLevelSecurity,
        bool includeSoftDeleted)
    {
        _repository = repository;
        _filter = filter;
        _sort = sort;
        _skip = skip;
        _limit = limit;
        _applyRowLevelSecurity = applyRowLevelSecurity;
        _includeSoftDeleted = includeSoftDeleted;
    }

    /// <summary>
    /// A null argument keeps the current value, so each call changes only what it names. As a
    /// result, no later call can clear a sort, skip or limit once it is set.
    /// </summary>
    private RepositoryQuery<T> With(
        FilterDefinition<T>? filter = null,
        SortDefinition<T>? sort = null,
        int? skip = null,
        int? limit = null,
        bool? includeSoftDeleted = null)
    {
        return new RepositoryQuery<T>(
            _repository,
            filter ?? _filter,
            sort ?? _sort,
            skip ?? _skip,
            limit ?? _limit,
            _applyRowLevelSecurity,
            includeSoftDeleted ?? _includeSoftDeleted);
    }

    public RepositoryQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        // Predicates combine with AND, so Where(a).Where(b) matches only documents satisfying
        // both.
        return With(filter: Builders<T>.Filter.And(_filter, Builders<T>.Filter.Where(predicate)));
    }

    public RepositoryQuery<T> Where(FilterDefinition<T> filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        return With(filter: Builders<T>.Filter.And(_filter, filter));
    }

    public RepositoryQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);
        // Replaces any earlier sort rather than adding a secondary key, so chained OrderBy calls
        // keep only the last. For several keys, pass a combined definition to SortBy.
        return With(sort: Builders<T>.Sort.Ascending(new ExpressionFieldDefinition<T>(keySelector)));
    }

    public RepositoryQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);
        return With(sort: Builders<T>.Sort.Descending(new ExpressionFieldDefinition<T>(keySelector)));
    }

    public RepositoryQuery<T> SortBy(SortDefinition<T> sort)
    {
        ArgumentNullException.ThrowIfNull(sort);
        return With(sort: sort);
    }

    /// <summary>
    /// Replaces any earlier skip, so Skip(10).Skip(5) skips five documents, not fifteen.
    /// </summary>
    public RepositoryQuery<T> Skip(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        return With(skip: count);
    }

    /// <summary>
    /// Replaces any earlier limit in the same way, so the last Take wins.
    /// </summary>
    public RepositoryQuery<T> Take(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        return With(limit: count);
    }

    public RepositoryQuery<T> IncludeDeleted()
        => With(includeSoftDeleted: true);

    private IFindFluent<T, T> Build()
    {
        // The secured filter is rebuilt on every execution, so each run applies security afresh.
        var find = _repository.FindQuery(SecuredFilter(), null);
        if (_sort is not null) find = find.Sort(_sort);
        if (_skip is not null) find = find.Skip(_skip.Value);
        if (_limit is not null) find = find.Limit(_limit.Value);
        return find;
    }

    /// <summary>
    /// The server reads a limit of 0 as no limit, so a Take(0) lists nothing without asking it.
    /// </summary>
    public async Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) =>
        _limit == 0 ? [] : await Build().ToListAsync(cancellationToken).ConfigureAwait(false);

    public async Task<List<TResult>> SelectAsync<TResult>(
        ProjectionDefinition<T, TResult> projection,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // Same zero-limit short-circuit as ToListAsync. The projection passes through the
        // repository's EnforceProjection before the server applies it.
        if (_limit == 0) return [];
        return await Build().Project(_repository.EnforceProjection(projection)).ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<TField>> DistinctAsync<TField>(
        Expression<Func<T, TField>> field,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Distinct values use only the secured filter, so the sort, skip and limit set on this
        // query have no effect here.
        var cursor = await _repository.GetCollectionCore<T>()
            .DistinctAsync<TField>(new ExpressionFieldDefinition<T, TField>(field), SecuredFilter(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return await cursor.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<T?> FirstOrDefaultAsync(CancellationToken cancellationToken = default) =>
        await Build().FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    public async Task<bool> AnyAsync(CancellationToken cancellationToken = default) =>
        await Build().Limit(1).AnyAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Counts every document matching the secured filter without applying skip or limit, so paging
    /// does not shrink the count.
    /// </summary>
    public async Task<long> CountAsync(CancellationToken cancellationToken = default) =>
        await _repository.GetCollectionCore<T>().CountDocumentsAsync(SecuredFilter(), cancellationToken: cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Every terminal method builds its filter here, so no read reaches the collection with the
    /// caller's filter alone.
    /// </summary>
    private FilterDefinition<T> SecuredFilter() =>
        _repository.ApplyReadSecurity(_filter, _applyRowLevelSecurity, _includeSoftDeleted);
}
