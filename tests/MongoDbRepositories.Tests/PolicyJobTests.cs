/*
 * Tests for the policy services, each run against a fresh TestHost whose options and extra
 * registrations are set per test. They cover service wiring and collection-name mapping, then the
 * field-policy admin: validation, version numbers, audit rows, describe and explain, and export
 * and apply with and without pruning. They also cover the drift report for a type that contains
 * itself, and a column-permission source that shows a column only to holders of its feature
 * tokens. Tests switch the caller with As between steps. They read the admin's own rule, version
 * and audit rows directly from tenant collections through the Collection helper.
 */
using FinMongoDbDataContext;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using MongoDbRepositories.Policy;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Tests;

/// <summary>A type that holds itself, so its schema has a truncated path.</summary>
public class Folder : EntityBase
{
    public string? Name { get; set; }
    /// <summary>
    /// Parent has the declaring type, so walking the schema would loop without end; J16 expects
    /// "Parent" in both TruncatedPaths and UnclassifiedFields, and expects no nested Parent paths.
    /// </summary>
    public Folder? Parent { get; set; }
}

/// <summary>
/// One short test a job of the wiring, the field-policy admin, the drift reporter and the
/// column-permission policy, through the services as a host registers them.
/// </summary>
public class PolicyJobTests
{
    /// <summary>
    /// Reaches the host tenant's collection through the data-context provider rather than through
    /// IMongoDbRepository, so the tests can count the admin's stored versions and audits directly.
    /// </summary>
    private static IMongoCollection<T> Collection<T>(TestHost host, string name) =>
        host.Services.GetRequiredService<IFinMongoDbDataContextProvider>().GetTenantDataContext(host.Tenant).GetCollection<T>(name);

    [Fact]
    public void J1_wiring_resolves_the_services_and_maps_collection_names()
    {
        // Registering Note as singular keeps its collection name as "Note", while Invoice, which
        // is not listed, gets the plural "Invoices". The reverse lookup at the end shows that only
        // the configured name maps back: "Notes" resolves to null.
        using var host = new TestHost(options => options.SingularCollectionTypes.Add(typeof(Note)));
        Assert.IsType<MongoDbRepository>(host.Services.GetRequiredService<IMongoDbRepository>());
        Assert.IsType<FieldPolicyAdmin>(host.Services.GetRequiredService<IFieldPolicyAdmin>());
        Assert.IsType<FieldSchemaReporter>(host.Services.GetRequiredService<IFieldSchemaReporter>());

        var names = host.Services.GetRequiredService<ICollectionNameResolver>();
        Assert.Equal("Invoices", names.Resolve<Invoice>());
        Assert.Equal("Note", names.Resolve<Note>());
        Assert.Equal(typeof(Invoice), names.ResolveEntityType("Invoices"));
        Assert.Equal(typeof(Note), names.ResolveEntityType("Note"));
        Assert.Null(names.ResolveEntityType("Notes"));
    }

    [Fact]
    public async Task J15_admin_stores_rules_bumps_the_version_audits_and_validates()
    {
        using var host = new TestHost(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        });
        host.As("root", "tenantadmin");
        await host.Repository.InsertOneAsync(new Invoice { Number = "P-1", Customer = "acme", RolesAllowedToRead = ["clerk"] });
        var admin = host.Admin;

        // Nothing is written when a document or call does not validate.
        var refused = await admin.SetFieldClassificationAsync(nameof(Invoice), "Nope", "Secret");
        Assert.Equal(["classification", "fieldPath"], refused.Errors.Select(e => e.Target));
        Assert.False((await admin.ApplyEntityPolicyAsync(new EntityPolicyDocument { EntityName = "Ghost" })).Succeeded);
        // A count of zero in the version collection shows that the two refused calls above left no
        // version behind.
        Assert.Equal(0, await Collection<FieldSecurityVersion>(host, "FieldSecurityVersions").CountDocumentsAsync(FilterDefinition<FieldSecurityVersion>.Empty));

        // A null field path addresses the entity as a whole. Every successful change below bumps
        // the version: scope 1, classification 2, Customer scope 3 (not captured), grant 4. Each
        // change also writes one audit row, hence the four audits.
        var scope = await admin.SetScopeAsync(nameof(Invoice), null!, enabled: false);
        var classified = await admin.SetFieldClassificationAsync(nameof(Invoice), "Customer", FieldClassifications.Pii);
        await admin.SetScopeAsync(nameof(Invoice), "Customer", enabled: true);
        var granted = await admin.GrantClassificationToFeatureAsync(FieldClassifications.Pii, "crm", FieldOperation.Read, nameof(Invoice));
        Assert.Equal((1, 2, 4), (scope.ResultingVersion, classified.ResultingVersion, granted.ResultingVersion));
        Assert.Equal(4, await Collection<FieldSecurityAudit>(host, "FieldSecurityAudits").CountDocumentsAsync(FilterDefinition<FieldSecurityAudit>.Empty));

        var customer = (await admin.DescribeAsync(nameof(Invoice))).Single(view => view.FieldPath == "Customer");
        Assert.Equal((FieldClassifications.Pii, FieldClassificationOrigin.Configuration, true), (customer.Classification, customer.Origin, customer.ConfigurationRequired));
        // Explain is asked for a caller holding only "crm", the feature granted Pii reads above,
        // so Customer names it as the granting feature.
        var explained = await admin.ExplainAsync(nameof(Invoice), FieldOperation.Read, new HashSet<string> { "crm" });
        Assert.Equal(["crm"], explained.Fields.Single(f => f.FieldPath == "Customer").GrantingFeatures);

        // The next read sees the policy: Customer is hidden from a clerk without the crm feature.
        host.As("bob", "clerk");
        // The document is still returned, because its RolesAllowedToRead contains clerk, but in
        // Enforce mode Customer comes back null because this caller holds no feature granted Pii.
        Assert.Null((await host.Repository.FindOneAsync<Invoice>(_ => true))!.Customer);

        // Apply replaces by document; without Prune other rows stay, with Prune they go.
        host.As("root", "tenantadmin");
        // Exporting after the grant carries the Pii read grant to "crm". The same document object
        // is then edited and applied twice, so the second apply differs only by Prune.
        var document = await admin.ExportEntityPolicyAsync(nameof(Invoice));
        Assert.Equal(["crm"], document.Grants[FieldClassifications.Pii].Read);
        document.Fields = new Dictionary<string, string> { ["Number"] = FieldClassifications.Internal };
        document.Grants = new Dictionary<string, EntityPolicyGrant> { [FieldClassifications.Internal] = new() { Read = ["ops"] } };
        Assert.True((await admin.ApplyEntityPolicyAsync(document)).Succeeded);
        // Without Prune, applying a document that names only Number still leaves the earlier
        // Customer rule in place.
        Assert.Equal(["Customer", "Number"], (await admin.ExportEntityPolicyAsync(nameof(Invoice))).Fields.Keys.Order());
        document.Prune = true;
        await admin.ApplyEntityPolicyAsync(document);
        var pruned = await admin.ExportEntityPolicyAsync(nameof(Invoice));
        Assert.Equal(["Number"], pruned.Fields.Keys);
        Assert.Equal([FieldClassifications.Internal], pruned.Grants.Keys);
    }

    [Fact]
    public async Task J16_drift_report_lists_classifications_and_what_has_drifted()
    {
        using var host = new TestHost();
        host.As("root", "tenantadmin");
        var rules = Collection<FieldClassification>(host, "FieldClassifications");
        await rules.InsertManyAsync(
        [
            new FieldClassification { ItemId = "r1", TenantId = host.Tenant, EntityName = nameof(Folder), FieldPath = "Gone", Classification = FieldClassifications.Pii },
            new FieldClassification { ItemId = "r2", TenantId = host.Tenant, EntityName = nameof(Folder), FieldPath = "Name", Classification = "Secret" },
        ]);
        var reporter = host.Services.GetRequiredService<IFieldSchemaReporter>();

        var report = reporter.Report<Folder>();
        Assert.True(report.HasDrift);
        var name = report.Fields.Single(field => field.Field.FieldPath == "Name");
        Assert.Equal(("Secret", FieldClassificationOrigin.Configuration), (name.Classification, name.Origin));
        Assert.Equal(FieldClassificationOrigin.Code, report.Fields.Single(field => field.Field.FieldPath == "_id").Origin);
        Assert.Equal(["Parent"], report.UnclassifiedFields.Select(field => field.FieldPath));
        Assert.Equal(["Gone"], report.ConfiguredPathsNotInSchema);
        Assert.Equal(["Parent"], report.TruncatedPaths);
        Assert.Equal(["Name -> Secret"], report.UnregisteredClassifications);
        Assert.Contains(reporter.ReportAll(), other => other.EntityName == nameof(Invoice));

        reporter.LogDrift();
        Assert.Contains(host.Logs, log => log.Contains("Folder") && log.Contains("Parent"));
        Assert.Contains(host.Logs, log => log.Contains("Gone"));
    }

    [Fact]
    public async Task J17_column_permissions_grant_a_column_only_to_holders_of_its_tokens()
    {
        using var host = new TestHost(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, services => services.AddEntityColumnPermissionPolicySource(options => options.CollectionName = "EntityColumnPermissions"));
        host.As("root", "tenantadmin");
        await Collection<EntityColumnPermission>(host, "EntityColumnPermissions").InsertOneAsync(new EntityColumnPermission
        {
            ItemId = "cp1",
            TenantId = host.Tenant,
            EntityName = nameof(Invoice),
            Attributes = [new ColumnPermission { ColumnName = "Iban", Permissions = ["Finance_Read"] }],
        });
        await host.Repository.InsertOneAsync(new Invoice { Number = "C-1", Iban = "DE09", RolesAllowedToRead = ["clerk"] });
        await host.GrantFeaturesAsync("alice", "Finance_Read");

        host.As("alice", "clerk");
        Assert.Equal("DE09", (await host.Repository.FindOneAsync<Invoice>(_ => true))!.Iban);
        host.As("bob", "clerk");
        Assert.Null((await host.Repository.FindOneAsync<Invoice>(_ => true))!.Iban);
    }
}
