namespace MongoDbRepositories.Naming;

/// <summary>Maps entity types to collection names and back.</summary>
public interface ICollectionNameResolver
{
    string Resolve(Type entityType);
    string Resolve<T>();
    /// <summary>
    /// Nullable: a collection name may map to no entity type.
    /// </summary>
    Type? ResolveEntityType(string collectionName);
}
