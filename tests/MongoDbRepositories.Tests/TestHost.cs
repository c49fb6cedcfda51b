/*
 * Supplies the sample entities and a host that wires the repository services into a DI container.
 * The container holds an in-memory key store, a captured log queue and a security context provider
 * that tests set through As. Each host gets a random tenant id, so documents written by one test
 * are not visible to another. SeedSettingsAsync writes permission settings straight into the
 * tenant's collection, and GrantFeaturesAsync stores a user's features as JSON in the key store.
 * Dispose releases the container.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Policy;
using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

namespace MongoDbRepositories.Tests;

public class Invoice : EntityBase
{
    public string? Number { get; set; }
    public string? Customer { get; set; }
    public decimal Amount { get; set; }

    /// <summary>
    /// Iban is the only classified property, marked Financial, which gives field-policy tests
    /// something to act on.
    /// </summary>
    [FieldClassification(FieldClassifications.Financial)]
    public string? Iban { get; set; }
}

/// <summary>
/// A second entity, with no classified fields.
/// </summary>
public class Note : EntityBase
{
    public string? Text { get; set; }
}

/// <summary>
/// The services wired as a host wires them, against the stand-in server, in a tenant of the
/// test's own so that tests do not see each other's documents.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// A 't' followed by a hyphen-free GUID gives every host its own tenant.
    /// </summary>
    public string Tenant { get; } = "t" + Guid.NewGuid().ToString("N");
    public ServiceProvider Services { get; }
    public SecurityContextProvider Contexts { get; }
    public ConcurrentQueue<string> Logs { get; } = new();

    public TestHost(Action<MongoDbRepositoryOptions>? configure = null, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddProvider(new CapturingLoggerProvider(Logs)));
        // The concrete provider is the singleton, and the interface resolves to that same
        // instance, so setting Contexts.Current changes what every service sees.
        services.AddSingleton<SecurityContextProvider>();
        services.AddSingleton<ISecurityContextProvider>(provider => provider.GetRequiredService<SecurityContextProvider>());
        services.AddSingleton<IKeyStore, InMemoryKeyStore>();
        services.AddSingleton<IRowLevelSecurityRepository, RowLevelSecurityRepository>();
        services.AddMongoDbRepositoryServices(options =>
        {
            // Adds this test assembly so the entity types here are included; configure runs
            // afterwards and can add to or change these options.
            options.EntityAssemblies.Add(typeof(TestHost).Assembly);
            configure?.Invoke(options);
        });
        // Runs after the library registrations, so a test can add or replace services.
        more?.Invoke(services);
        Services = services.BuildServiceProvider();
        Contexts = Services.GetRequiredService<SecurityContextProvider>();
    }

    /// <summary>
    /// Resolved from the container on each access, not cached.
    /// </summary>
    public IMongoDbRepository Repository => Services.GetRequiredService<IMongoDbRepository>();
    public IFieldPolicyAdmin Admin => Services.GetRequiredService<IFieldPolicyAdmin>();

    /// <summary>Acts as the given user of this host's tenant for the rest of the test.</summary>
    public TestHost As(string userId, params string[] roles)
    {
        // Replaces the whole context, with Language fixed to en.
        Contexts.Current = new SecurityContext { TenantId = Tenant, UserId = userId, Roles = roles, Language = "en" };
        return this;
    }

    /// <summary>Stores the default-permission settings of an entity in this tenant.</summary>
    public Task SeedSettingsAsync<T>(string[] writeRoles, string[]? readRoles = null, string[]? writeIds = null)
    {
        // Writes straight to the tenant's collection instead of through the repository, so seeding
        // goes through no permission check or stamping.
        var collection = Services.GetRequiredService<FinMongoDbDataContext.IFinMongoDbDataContextProvider>()
            .GetTenantDataContext(Tenant)
            .GetCollection<EntityDefaultPermissionSettings>(RowLevelSecurityRepository.CollectionName);
        // readRoles fills the read, update and delete role lists alike.
        return collection.InsertOneAsync(new EntityDefaultPermissionSettings
        {
            ItemId = Guid.NewGuid().ToString(),
            TenantId = Tenant,
            EntityName = typeof(T).Name,
            RolesAllowedToWrite = writeRoles,
            IdsAllowedToWrite = writeIds ?? [],
            RolesAllowedToRead = readRoles ?? [],
            RolesAllowedToUpdate = readRoles ?? [],
            RolesAllowedToDelete = readRoles ?? [],
        });
    }

    /// <summary>Gives a user features in the key store, under the default key pattern.</summary>
    public Task GrantFeaturesAsync(string userId, params string[] featureIds) =>
        Services.GetRequiredService<IKeyStore>().AddKeyAsync(
            $"{userId}_Permission",
            System.Text.Json.JsonSerializer.Serialize(featureIds.Select(id => new { FeatureId = id })));

    public void Dispose() => Services.Dispose();
}

/// <summary>Keeps every message of Information and above, for tests that assert what was logged.</summary>
public sealed class CapturingLoggerProvider(ConcurrentQueue<string> logs) : ILoggerProvider
{
    /// <summary>
    /// Every logger writes to the one queue, and the category name is dropped.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new CapturingLogger(logs);
    public void Dispose() { }

    /// <summary>A typed logger writing to <paramref name="logs"/>.</summary>
    public static ILogger<T> For<T>(ConcurrentQueue<string> logs) =>
        LoggerFactory.Create(builder => builder.AddProvider(new CapturingLoggerProvider(logs))).CreateLogger<T>();

    private sealed class CapturingLogger(ConcurrentQueue<string> logs) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace are ignored; Information and above are kept.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only the formatted message is queued; the level, event id and exception are not kept
            // separately.
            if (IsEnabled(logLevel)) logs.Enqueue(formatter(state, exception));
        }
    }
}
