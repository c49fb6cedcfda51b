// The library's start: wires it up the way a host would, then uses it and prints what comes back.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using MongoDbRepositories;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;
using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

var services = new ServiceCollection();
// Warnings and above only, one line each, so the demo's own console output is not buried under
// informational log lines.
services.AddLogging(logging => logging.AddSimpleConsole(console => console.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
// One instance is registered under its own type and then resolved again for the interface, so
// setting Current on the instance fetched below changes what every ISecurityContextProvider
// consumer reads.
services.AddSingleton<SecurityContextProvider>();
services.AddSingleton<ISecurityContextProvider>(provider => provider.GetRequiredService<SecurityContextProvider>());
// The key store is where a user's feature list is written further down.
services.AddSingleton<IKeyStore, InMemoryKeyStore>();
services.AddSingleton<IRowLevelSecurityRepository, RowLevelSecurityRepository>();
services.AddMongoDbRepositoryServices(options =>
{
    options.EntityAssemblies.Add(typeof(Customer).Assembly);
    options.EnableFieldLevelSecurity = true;
    options.FieldSecurityMode = FieldSecurityMode.Enforce;
    options.CreatePermission = CreatePermissionMode.Enforce;
    options.ExcludeSoftDeletedByDefault = true;
});

using var provider = services.BuildServiceProvider();
var repository = provider.GetRequiredService<IMongoDbRepository>();
var admin = provider.GetRequiredService<IFieldPolicyAdmin>();
var reporter = provider.GetRequiredService<IFieldSchemaReporter>();
var contexts = provider.GetRequiredService<SecurityContextProvider>();
// Replaces the whole context for the calls that follow. The tenant is always demo, so every call
// in this run works in the same tenant.
void As(string user, params string[] roles) =>
    contexts.Current = new SecurityContext { TenantId = "demo", UserId = user, Roles = roles, Language = "en" };
// Switches the caller, then reads the Customer records visible to them. A null Email prints as
// (hidden), so one line shows both which rows came back and whether Email came with them.
async Task ShowAsync(string user, params string[] roles)
{
    As(user, roles);
    var customers = await repository.FindAllAsync<Customer>();
    Console.WriteLine($"{user} ({string.Join(",", roles)}) reads {customers.Count}: " +
        string.Join("; ", customers.OrderBy(c => c.Name).Select(c => $"{c.Name} email={c.Email ?? "(hidden)"}")));
}

// A tenant admin seeds who may create customers, and leaves fields open until the policy closes one.
As("root", "tenantadmin");
// The settings document is looked up by EntityName, so nameof keeps it tied to the Customer class.
// Its allow-lists name only the sales role, and the support role appears in none of them.
await repository.InsertOneAsync(new EntityDefaultPermissionSettings
{
    EntityName = nameof(Customer),
    RolesAllowedToWrite = ["sales"],
    RolesAllowedToRead = ["sales"],
    RolesAllowedToUpdate = ["sales"],
    RolesAllowedToDelete = ["sales"],
});
await admin.SetScopeAsync(nameof(Customer), null!, enabled: false);

As("alice", "sales");
await repository.InsertManyAsync(
[
    new Customer { Name = "Ada", City = "Oslo", Balance = 120.50m, Email = "ada@example.org" },
    new Customer { Name = "Bea", City = "Rome", Balance = 80m, Email = "bea@example.org", RolesAllowedToRead = ["sales", "support"] },
    new Customer { Name = "Cyd", City = "Lima", Balance = 42.25m, Email = "cyd@example.org" },
]);
// Only InvalidOperationException is caught, so the run goes on when the support caller's insert is
// refused, while any other failure still ends it.
try
{
    As("bob", "support");
    await repository.InsertOneAsync(new Customer { Name = "Dan" });
}
catch (InvalidOperationException refused)
{
    Console.WriteLine($"bob may not create: {refused.Message}");
}
await ShowAsync("alice", "sales");
await ShowAsync("bob", "support");

// The policy turns field security on for Email (Pii) and grants Pii reads to one feature.
As("root", "tenantadmin");
// Three policy steps for Email: switch its scope on, classify it Pii, and grant Pii reads to the
// customer-pii feature. ResultingVersion is the policy version after the classification step.
await admin.SetScopeAsync(nameof(Customer), nameof(Customer.Email), enabled: true);
var change = await admin.SetFieldClassificationAsync(nameof(Customer), nameof(Customer.Email), FieldClassifications.Pii);
await admin.GrantClassificationToFeatureAsync(FieldClassifications.Pii, "customer-pii", FieldOperation.Read);
Console.WriteLine($"policy version {change.ResultingVersion}; Pii read granted to customer-pii");
// The key is the user id followed by _Permission, and the value is a JSON array of objects
// carrying FeatureId, the shape the feature-id parser accepts. Of the two sales callers that
// follow, only this user holds customer-pii.
await provider.GetRequiredService<IKeyStore>().AddKeyAsync("carol_Permission", """[{"FeatureId":"customer-pii"}]""");
await ShowAsync("alice", "sales");
await ShowAsync("carol", "sales");

As("alice", "sales");
var moved = await repository.UpdateOneAsync<Customer>(c => c.Name == "Ada", Builders<Customer>.Update.Set(c => c.City, "Bergen"));
var deleted = await repository.SoftDeleteAsync<Customer>(c => c.Name == "Cyd");
Console.WriteLine($"updated {moved}, soft-deleted {deleted}");
var (page, total) = await repository.FindPagedAsync(Builders<Customer>.Filter.Empty, 1, 1, Builders<Customer>.Sort.Ascending(c => c.Name));
Console.WriteLine($"page 1 of {total}: {string.Join(", ", page.Select(c => $"{c.Name} in {c.City}"))}");
Console.WriteLine($"sum of balances: {await repository.AggregateSumAsync<Customer>(_ => true, c => c.Balance)}");

As("root", "tenantadmin");
// Run as the tenant admin. Classification is null for a field nothing classifies and is printed as
// (none).
var report = reporter.Report<Customer>();
Console.WriteLine($"drift report for {report.EntityName}: {report.TotalFields} fields, drift={report.HasDrift}");
foreach (var field in report.Fields)
    Console.WriteLine($"  {field.Field.FieldPath}: {field.Classification ?? "(none)"} from {field.Origin}");
reporter.LogDrift();

/// <summary>The example's own entity; Email is declared personal data.</summary>
public class Customer : EntityBase
{
    public string? Name { get; set; }
    public string? City { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// The attribute supplies the declared classification the schema reads, so Email is Pii before
    /// the policy classifies it.
    /// </summary>
    [FieldClassification(FieldClassifications.Pii)]
    public string? Email { get; set; }
}
