/*
 * Registers the repository and its services as singletons in a service collection: collection
 * naming, field schema, field policy and field security, and create and entity permissions. The
 * repository options are bound first. Most registrations use TryAdd, so a service type the host
 * registered earlier is kept and not replaced. The data context services are added only when
 * missing. The second method swaps the field policy store for the entity-column one.
 */
using FinMongoDbDataContext;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;

namespace MongoDbRepositories;

public static class MongoDbRepositoryExtension
{
    public static IServiceCollection AddMongoDbRepositoryServices(
        this IServiceCollection serviceCollection,
        Action<MongoDbRepositoryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(serviceCollection);

        // With no delegate, AddOptions still registers the options, so they resolve with the class
        // defaults.
        if (configure is not null)
            serviceCollection.Configure(configure);
        else
            serviceCollection.AddOptions<MongoDbRepositoryOptions>();

        // TryAddSingleton skips any service type that is already present, so registering a custom
        // resolver before this call keeps it in place of the default.
        serviceCollection.TryAddSingleton<ICollectionNameResolver, CollectionNameResolver>();
        serviceCollection.TryAddSingleton<IFieldSchemaProvider, FieldSchemaProvider>();
        serviceCollection.TryAddSingleton<IEntityTypeDiscovery, EntityTypeDiscovery>();
        serviceCollection.TryAddSingleton<IFieldSchemaReporter, FieldSchemaReporter>();

        serviceCollection.TryAddSingleton<IFieldPolicyStore, FieldPolicyStore>();
        serviceCollection.TryAddSingleton<IFieldPolicyAdmin, FieldPolicyAdmin>();
        serviceCollection.TryAddSingleton<IFieldClassificationSource, PolicyFieldClassificationSource>();
        serviceCollection.TryAddSingleton<IFieldMaskCompiler, FieldMaskCompiler>();
        serviceCollection.TryAddSingleton<IFieldProjectionBuilder, FieldProjectionBuilder>();
        serviceCollection.TryAddSingleton<IFieldWriteGuard, FieldWriteGuard>();
        serviceCollection.TryAddSingleton<IUserFeatureProvider, KeyStoreUserFeatureProvider>();
        serviceCollection.TryAddSingleton<IFieldMaskResolver, FieldMaskResolver>();
        serviceCollection.TryAddSingleton<IFieldSecurityShadowReporter, FieldSecurityShadowReporter>();

        serviceCollection.TryAddSingleton<ICreatePermissionEvaluator, CreatePermissionEvaluator>();
        serviceCollection.TryAddSingleton<IEntityDefaultPermissionSettingsProvider, EntityDefaultPermissionSettingsProvider>();
        serviceCollection.TryAddSingleton<ICreatePermissionGuard, CreatePermissionGuard>();
        serviceCollection.TryAddSingleton<IEntityPermissionFilter, EntityPermissionFilter>();
        serviceCollection.TryAddSingleton<IEntityStamper, EntityStamper>();

        serviceCollection.TryAddSingleton<IMongoDbRepository, MongoDbRepository>();

        // The data context services are added only when nothing is registered for
        // IFinMongoDbDataContextProvider yet, so a host that set up its own provider keeps it.
        if (serviceCollection.All(descriptor => descriptor.ServiceType != typeof(IFinMongoDbDataContextProvider)))
            serviceCollection.AddFinMongodbDataContextServices();

        return serviceCollection;
    }

    public static IServiceCollection AddEntityColumnPermissionPolicySource(
        this IServiceCollection serviceCollection,
        Action<EntityColumnPermissionSourceOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(serviceCollection);

        if (configure is not null)
            serviceCollection.Configure(configure);
        else
            serviceCollection.AddOptions<EntityColumnPermissionSourceOptions>();

        // Plain AddSingleton makes this store win in either order. Called before
        // AddMongoDbRepositoryServices, the TryAdd there skips its default. Called after,
        // resolving a single IFieldPolicyStore returns the last registration.
        serviceCollection.AddSingleton<IFieldPolicyStore, EntityColumnPermissionPolicyStore>();
        return serviceCollection;
    }
}
