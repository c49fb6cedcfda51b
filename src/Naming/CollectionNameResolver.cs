/*
 * Maps entity types to MongoDB collection names and back. Resolve caches one name per type: a type
 * listed in SingularCollectionTypes gets its bare type name, and any other type gets whatever the
 * configured convention delegate returns. The reverse map is built once, on the first
 * ResolveEntityType call, by running every discovered type through Resolve, so both directions use
 * the same names.
 */
using System.Collections.Concurrent;
using MongoDbRepositories.Fields;
using Microsoft.Extensions.Options;

namespace MongoDbRepositories.Naming;

public class CollectionNameResolver : ICollectionNameResolver
{
    private readonly Func<Type, string> _convention;
    private readonly ISet<Type> _singular;
    private readonly IEntityTypeDiscovery? _entityTypeDiscovery;
    private readonly Lazy<IReadOnlyDictionary<string, Type>> _typesByCollection;
    private readonly ConcurrentDictionary<Type, string> _names = new();

    public CollectionNameResolver(
        IOptions<MongoDbRepositoryOptions> options,
        IEntityTypeDiscovery? entityTypeDiscovery = null)
    {
        // A null convention fails here at construction rather than on the first Resolve call.
        _convention = options.Value.CollectionNameResolver
            ?? throw new ArgumentException("CollectionNameResolver must not be null.", nameof(options));
        _singular = options.Value.SingularCollectionTypes;
        _entityTypeDiscovery = entityTypeDiscovery;
        // ExecutionAndPublication runs BuildReverseMap at most once, even when first callers race.
        _typesByCollection = new Lazy<IReadOnlyDictionary<string, Type>>(
            BuildReverseMap, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <inheritdoc />
    public Type? ResolveEntityType(string collectionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionName);
        return _typesByCollection.Value.TryGetValue(collectionName, out Type? type) ? type : null;
    }

    // First type wins when two types share a collection.
    private IReadOnlyDictionary<string, Type> BuildReverseMap()
    {
        Dictionary<string, Type> byCollection = new(StringComparer.Ordinal);
        if (_entityTypeDiscovery is null)
        {
            // Without a discovery service the map stays empty, so ResolveEntityType always returns
            // null.
            return byCollection;
        }

        foreach (Type type in _entityTypeDiscovery.Discover())
        {
            string collection = Resolve(type);
            if (!byCollection.ContainsKey(collection))
            {
                byCollection[collection] = type;
            }
        }

        return byCollection;
    }

    public string Resolve(Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        // A type in the singular set, such as Order, resolves to "Order"; the convention is
        // skipped for it.
        return _names.GetOrAdd(entityType, t => _singular.Contains(t) ? t.Name : _convention(t));
    }

    public string Resolve<T>() => Resolve(typeof(T));
}
