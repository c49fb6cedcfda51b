// Stand-in for the framework's Mongo data context (FinMongoDbDataContext), which no registry serves:
// one database per tenant on the server that MongoConnectionSettings names.
using FinMongoDbDataContext.Helper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MongoDB.Driver;

namespace FinMongoDbDataContext;

/// <summary>
/// The collections of one tenant.
/// </summary>
public interface IFinMongoDbDataContext
{
    IMongoCollection<T> GetCollection<T>(string name);
}

public interface IFinMongoDbDataContextProvider
{
    IFinMongoDbDataContext GetTenantDataContext(string tenantId);
}

/// <summary>
/// Gives each tenant the database named after it, all through one client.
/// </summary>
public class FinMongoDbDataContextProvider(IMongoClient client) : IFinMongoDbDataContextProvider
{
    public IFinMongoDbDataContext GetTenantDataContext(string tenantId) =>
        new TenantDataContext(client.GetDatabase(tenantId));

    private sealed class TenantDataContext(IMongoDatabase database) : IFinMongoDbDataContext
    {
        public IMongoCollection<T> GetCollection<T>(string name) => database.GetCollection<T>(name);
    }
}

public static class FinMongoDbDataContextServiceCollectionExtensions
{
    public static IServiceCollection AddFinMongodbDataContextServices(this IServiceCollection services)
    {
        services.TryAddSingleton<IMongoClient>(_ => new MongoClient(MongoConnectionSettings.ConnectionString));
        services.TryAddSingleton<IFinMongoDbDataContextProvider, FinMongoDbDataContextProvider>();
        return services;
    }
}
