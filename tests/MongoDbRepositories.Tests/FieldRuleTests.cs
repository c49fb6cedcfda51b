/*
 * Unit tests for field-level security, built around the Invoice entity and a Contact entity with a
 * nested address. They cover how a schema numbers fields by path, how bit masks over those numbers
 * combine, how positional path segments are normalized, and how a policy snapshot resolves rules
 * and feature grants. They also cover how the compiler and resolver turn a snapshot and the
 * caller's features into a mask, which then drives the projection builder for reads and the write
 * guard for updates and inserts. The last tests parse feature ids, project column permissions into
 * a snapshot, and check that a version bump published through the key store reaches another store
 * instance.
 */
using System.Collections.Concurrent;
using FinMongoDbDataContext;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using MongoDbRepositories.Policy;
using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Tests;

/// <summary>
/// A plain nested type, not an entity, so its Street shows up in Contact's schema as Home.Street.
/// </summary>
public class Address
{
    public string? Street { get; set; }
}

/// <summary>
/// Only Home carries a classification here, so the schema test can check that Pii flows down to
/// Home.Street and that the dictionary member stays one field.
/// </summary>
public class Contact : EntityBase
{
    [FieldClassification(FieldClassifications.Pii)]
    public Address? Home { get; set; }

    public IReadOnlyDictionary<string, object>? Extra { get; set; }
}

/// <summary>Schemas, masks and policies for <see cref="Invoice"/>, shared by the field rule tests.</summary>
internal static class Fields
{
    /// <summary>
    /// One provider with default options serves every test, so the Invoice numbering that Index and
    /// AllBut rely on comes from the same schema.
    /// </summary>
    public static readonly FieldSchemaProvider Schemas = new(Options.Create(new MongoDbRepositoryOptions()));
    public static FieldSchema Invoice => Schemas.For<Invoice>();

    /// <summary>
    /// An unknown path throws instead of returning an index, so a misspelt path fails the test
    /// rather than masking the wrong field.
    /// </summary>
    public static int Index(string path) => Invoice.TryGetIndex(path, out var index) ? index : throw new ArgumentException(path);

    /// <summary>Every Invoice field but the named ones.</summary>
    public static FieldMask AllBut(params string[] denied) =>
        FieldMask.FromIndices(Invoice.Count, Enumerable.Range(0, Invoice.Count).Except(denied.Select(Index)));

    /// <summary>
    /// In these tests an empty entity or path is the wider scope: Rule("", "") covers the tenant,
    /// Rule("Invoice", "") the whole entity. A null Enabled says nothing and leaves the decision to
    /// a wider rule.
    /// </summary>
    public static FieldClassification Rule(string? entity, string? path, bool? enabled = null, string? classification = null, string? defaultClassification = null) =>
        new() { EntityName = entity, FieldPath = path, Enabled = enabled, Classification = classification, DefaultClassification = defaultClassification };

    /// <summary>
    /// A null entity makes the grant apply to any entity, as the merge test shows for Note.
    /// </summary>
    public static FieldClassificationFeature Grant(string classification, string feature, FieldOperation operation, string? entity = null) =>
        new() { Classification = classification, FeatureId = feature, Operation = operation, EntityName = entity };
}

public class FieldSchemaTests
{
    [Fact]
    public void Fields_are_numbered_by_sorted_path_with_declared_inherited_and_base_classifications()
    {
        // Paths are in ordinal order and indices run from 0 to Count - 1, so _id comes last: the
        // underscore is 95, above the uppercase letters 65 to 90 that start the other paths.
        var schema = Fields.Invoice;
        Assert.Equal(schema.Fields.Select(f => f.FieldPath).Order(StringComparer.Ordinal), schema.Fields.Select(f => f.FieldPath));
        Assert.Equal(Enumerable.Range(0, schema.Count), schema.Fields.Select(f => f.Index));
        Assert.Equal(("Amount", "_id"), (schema[0].FieldPath, schema[schema.Count - 1].FieldPath));

        // _id is the stored name of ItemId; it counts as Public and is always readable, and the
        // read projections below keep it.
        var id = schema.Find("_id")!;
        Assert.Equal(("ItemId", FieldClassifications.Public, true), (id.PropertyPath, id.DeclaredClassification, id.AlwaysReadable));
        Assert.Equal(FieldClassifications.Financial, schema.Find("Iban")!.DeclaredClassification);
        Assert.Null(schema.Find("Number")!.DeclaredClassification);

        // Street has no attribute of its own; it takes Pii from Home, and InheritedClassification
        // records that the value came from the parent.
        var street = Fields.Schemas.For<Contact>().Find("Home.Street")!;
        Assert.Equal((FieldClassifications.Pii, true), (street.DeclaredClassification, street.InheritedClassification));
        // A read-only dictionary is one opaque field, not a walk into its key-value pairs.
        Assert.Equal(["Extra"], Fields.Schemas.For<Contact>().Fields.Select(f => f.FieldPath).Where(path => path.StartsWith("Extra")));
    }
}

public class FieldMaskTests
{
    [Fact]
    public void Union_and_intersect_work_word_by_word_past_64_fields()
    {
        // Arity 70 needs two 64-bit words; index 0 sits in the first word while 65 and 69 sit in
        // the second, so union and intersection must combine both words.
        var low = FieldMask.FromIndices(70, [0, 65]);
        var high = FieldMask.FromIndices(70, [65, 69]);

        Assert.Equal([0, 65, 69], low.Union(high).EnumerateAllowed());
        Assert.Equal([65], low.Intersect(high).EnumerateAllowed());
        // Bit 64 is simply unset, and 70 lies past the arity: Allows answers false there rather
        // than throwing, unlike FromIndices.
        Assert.False(low.Allows(64));
        Assert.False(low.Allows(70));
        Assert.Equal(low, FieldMask.All(70).Intersect(low));
        Assert.True(FieldMask.None(70).Union(low).Union(FieldMask.All(70)).AllowsAll);
        // Setting all 70 indices one by one gives a mask that reports AllowsAll, just as All(70)
        // does.
        Assert.True(FieldMask.FromIndices(70, Enumerable.Range(0, 70)).AllowsAll);
        Assert.True(low.Intersect(FieldMask.FromIndices(70, [1])).AllowsNone);
    }

    [Fact]
    public void Masks_of_other_arities_and_indices_outside_the_schema_are_refused()
    {
        // Combining masks of 3 and 4 fields throws, and index 3 already lies outside a 3-field
        // schema, whose indices are 0 to 2.
        Assert.Throws<InvalidOperationException>(() => FieldMask.All(3).Union(FieldMask.All(4)));
        Assert.Throws<ArgumentOutOfRangeException>(() => FieldMask.FromIndices(3, [3]));
    }
}

public class FieldPathNormalizerTests
{
    /// <summary>
    /// Numeric indices, $[identifier] filters and a trailing $ are removed: Items.3.Price and
    /// Items.$[i].Price both become Items.Price, 0.$ leaves nothing, and a lone $ comes back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("Items.3.Price", "Items.Price")]
    [InlineData("Items.$[i].Price", "Items.Price")]
    [InlineData("Values.$", "Values")]
    [InlineData("0.$", "")]
    [InlineData("$", "$")]
    public void Positional_segments_are_dropped(string path, string expected) =>
        Assert.Equal(expected, FieldPathNormalizer.Normalize(path));
}

public class FieldPolicySnapshotTests
{
    [Fact]
    public void The_most_specific_scope_that_says_something_wins()
    {
        // Three scopes: tenant-wide off with default Internal, Invoice with no Enabled but default
        // Pii, and Invoice.Iban switched on as Financial.
        var snapshot = new FieldPolicySnapshot("t", 1,
        [
            Fields.Rule("", "", enabled: false, defaultClassification: "Internal"),
            Fields.Rule("Invoice", "", enabled: null, defaultClassification: "Pii"),
            Fields.Rule("Invoice", "Iban", enabled: true, classification: "Financial"),
        ], []);

        // Iban's own rule says true. Number has no field rule and the Invoice rule is silent, so
        // the tenant-wide false applies. The empty snapshot has no rule at all and requires
        // configuration.
        Assert.True(snapshot.IsConfigurationRequired("Invoice", "Iban"));
        Assert.False(snapshot.IsConfigurationRequired("Invoice", "Number"));
        Assert.True(FieldPolicySnapshot.Empty("t").IsConfigurationRequired("Invoice", "Number"));
        // Defaults follow the same order: Invoice.Number takes the entity default Pii, while
        // Note.Text has only the tenant-wide Internal.
        Assert.Equal("Pii", snapshot.GetDefaultClassification("Invoice", "Number"));
        Assert.Equal("Internal", snapshot.GetDefaultClassification("Note", "Text"));
        Assert.Equal("Financial", snapshot.GetConfiguredClassification("Invoice", "Iban"));
        Assert.Equal(["Iban"], snapshot.GetConfiguredFieldPaths("Invoice"));
    }

    [Fact]
    public void Wildcard_and_entity_grants_are_merged_case_insensitively()
    {
        // A and a collide when compared without case, so the wildcard grant and the Invoice grant
        // merge into one feature, reported as A.
        var snapshot = new FieldPolicySnapshot("t", 1, [],
        [
            Fields.Grant("Pii", "A", FieldOperation.Read),
            Fields.Grant("Pii", "a", FieldOperation.Read, "Invoice"),
            Fields.Grant("Pii", "b", FieldOperation.Read, "Invoice"),
            Fields.Grant("Pii", "c", FieldOperation.Update, "Note"),
        ]);

        // Invoice reads see the wildcard A plus b, Note reads see only the wildcard, the Note
        // grant answers only Update, and nothing grants Insert.
        Assert.Equal(["A", "b"], snapshot.GetGrantedFeatures("Pii", FieldOperation.Read, "Invoice").Order());
        Assert.Equal(["A"], snapshot.GetGrantedFeatures("Pii", FieldOperation.Read, "Note"));
        Assert.Equal(["c"], snapshot.GetGrantedFeatures("Pii", FieldOperation.Update, "Note"));
        Assert.Empty(snapshot.GetGrantedFeatures("Pii", FieldOperation.Insert, "Invoice"));
    }
}

public class FieldMaskResolutionTests
{
    /// <summary>
    /// Returns the same snapshot for any tenant and reports version 0 on a bump, so resolution
    /// depends only on the snapshot passed in.
    /// </summary>
    private sealed class FixedStore(FieldPolicySnapshot snapshot) : IFieldPolicyStore
    {
        public ValueTask<FieldPolicySnapshot> GetAsync(string tenantId, CancellationToken cancellationToken = default) => ValueTask.FromResult(snapshot);
        public Task<long> BumpVersionAsync(string tenantId, CancellationToken cancellationToken = default) => Task.FromResult(0L);
    }

    /// <summary>
    /// Counts feature reads so a test can prove the resolver returned without asking for the
    /// caller's features.
    /// </summary>
    private sealed class Features(bool bypass, params string[] ids) : IUserFeatureProvider
    {
        public int Reads { get; private set; }
        public bool IsPrivilegedBypass => bypass;
        public ValueTask<IReadOnlySet<string>> GetFeatureIdsAsync(CancellationToken cancellationToken = default)
        {
            Reads++;
            return ValueTask.FromResult<IReadOnlySet<string>>(new HashSet<string>(ids));
        }
    }

    /// <summary>
    /// Invoice is off as a whole, with Iban and Number switched on, and only Financial reads are
    /// granted, to the finance feature. Iban is declared Financial and Number has no
    /// classification.
    /// </summary>
    private static readonly FieldPolicySnapshot IbanOnly = new("t", 3,
        [Fields.Rule("Invoice", "", enabled: false), Fields.Rule("Invoice", "Iban", enabled: true), Fields.Rule("Invoice", "Number", enabled: true)],
        [Fields.Grant("Financial", "finance", FieldOperation.Read)]);

    private static FieldMaskResolver Resolver(FieldPolicySnapshot snapshot, Features features, string? tenant = "t")
    {
        var options = Options.Create(new MongoDbRepositoryOptions { EnableFieldLevelSecurity = true });
        // A null tenant leaves Current unset, so GetSecurityContext throws, as it would for an
        // unauthenticated call.
        var contexts = new SecurityContextProvider { Current = tenant is null ? null : new SecurityContext { TenantId = tenant } };
        return new FieldMaskResolver(new FixedStore(snapshot), new FieldMaskCompiler(Fields.Schemas, options), Fields.Schemas, features, contexts, options);
    }

    [Fact]
    public void Compiler_buckets_classified_fields_and_denies_unclassified_or_ungranted_ones()
    {
        var compiler = new FieldMaskCompiler(Fields.Schemas, Options.Create(new MongoDbRepositoryOptions()));
        // Iban lands in a Financial bucket that a granted feature can open. Number has no
        // classification to grant, so it is denied. Every other field needs no grant.
        var compiled = compiler.Compile(typeof(Invoice), FieldOperation.Read, IbanOnly);

        var bucket = Assert.Single(compiled.Buckets);
        Assert.Equal("Financial", bucket.Classification);
        Assert.Equal([Fields.Index("Iban")], bucket.Fields.EnumerateAllowed());
        Assert.Equal(["Number"], compiled.DeniedWithoutClassification);
        Assert.Equal(Fields.AllBut("Iban", "Number"), compiled.UnconditionallyAllowed);
        // Nothing grants Financial for updates, so Iban is denied outright there.
        Assert.Equal(["Iban", "Number"], compiler.Compile(typeof(Invoice), FieldOperation.Update, IbanOnly).DeniedWithoutClassification.Order());
    }

    [Fact]
    public async Task Resolver_unions_granted_buckets_and_short_cuts_bypass_missing_tenant_and_unconditional_policy()
    {
        var finance = new Features(false, "finance");
        // finance opens the Financial bucket, so the mask is the unconditional fields plus Iban.
        // Without features Iban stays closed. Bypass opens everything, and a missing tenant closes
        // everything.
        Assert.Equal(Fields.AllBut("Number"), await Resolver(IbanOnly, finance).ResolveAsync<Invoice>(FieldOperation.Read));
        Assert.Equal(Fields.AllBut("Iban", "Number"), await Resolver(IbanOnly, new Features(false)).ResolveAsync<Invoice>(FieldOperation.Read));
        Assert.True((await Resolver(IbanOnly, new Features(true)).ResolveAsync<Invoice>(FieldOperation.Read)).AllowsAll);
        Assert.True((await Resolver(IbanOnly, finance, tenant: null).ResolveAsync<Invoice>(FieldOperation.Read)).AllowsNone);

        var open = new Features(false);
        // Invoice is off and no field rule switches anything on, so every field is unconditional.
        // The resolver answers AllowsAll, and Reads stays 0 because the features are never
        // fetched.
        var unconditional = new FieldPolicySnapshot("t", 1, [Fields.Rule("Invoice", "", enabled: false)], []);
        Assert.True((await Resolver(unconditional, open).ResolveAsync<Invoice>(FieldOperation.Update)).AllowsAll);
        Assert.Equal(0, open.Reads);
    }
}

public class FieldProjectionBuilderTests
{
    private static readonly FieldProjectionBuilder Builder = new(Fields.Schemas);
    private static readonly FieldMask NoIban = Fields.AllBut("Iban");

    /// <summary>
    /// Merges the projection with NoIban and renders it to JSON through the default serializer
    /// registry, so the tests compare plain text.
    /// </summary>
    private static string Merged(string projection) =>
        Builder.Merge<Invoice>(typeof(Invoice), new BsonDocumentProjectionDefinition<Invoice>(BsonDocument.Parse(projection)), NoIban)
            .Render(new RenderArgs<Invoice>(BsonSerializer.SerializerRegistry.GetSerializer<Invoice>(), BsonSerializer.SerializerRegistry)).ToString();

    [Fact]
    public void Path_keyed_projections_are_narrowed_and_the_read_projection_takes_the_shorter_spelling()
    {
        // An inclusion loses Iban. When Iban is the only inclusion, only _id is left, and even an
        // explicit _id: 0 comes out as _id: 1. An exclusion gets Iban: 0 added.
        Assert.Equal("{ \"Number\" : 1 }", Merged("{ Number: 1, Iban: 1 }"));
        Assert.Equal("{ \"_id\" : 1 }", Merged("{ Iban: 1 }"));
        Assert.Equal("{ \"_id\" : 1 }", Merged("{ Iban: 1, _id: 0 }"));
        Assert.Equal("{ \"Number\" : 0, \"Iban\" : 0 }", Merged("{ Number: 0 }"));
        // With one field denied the exclusion form is shorter. With only Number allowed, listing
        // Number and _id is shorter than excluding the rest. With nothing denied there is no
        // projection at all.
        Assert.Equal("{ \"Iban\" : 0 }", Builder.BuildReadProjection(typeof(Invoice), NoIban)!.ToString());
        var onlyNumber = FieldMask.FromIndices(Fields.Invoice.Count, [Fields.Index("Number")]);
        Assert.Equal("{ \"Number\" : 1, \"_id\" : 1 }", Builder.BuildReadProjection(typeof(Invoice), onlyNumber)!.ToString());
        Assert.Null(Builder.BuildReadProjection(typeof(Invoice), FieldMask.All(Fields.Invoice.Count)));
    }

    [Fact]
    public void Computed_projections_and_selectors_that_read_a_denied_field_are_refused()
    {
        // $concat reads $Iban, so the merge refuses and names Iban, and $$ROOT reads the whole
        // document. A computed field that reads only $Number is kept as written.
        var computed = Assert.Throws<FieldSecurityViolationException>(() => Merged("{ label: { $concat: ['$Number', '$Iban'] } }"));
        Assert.Equal(["Iban"], computed.DeniedFieldPaths);
        Assert.Throws<FieldSecurityViolationException>(() => Merged("{ all: '$$ROOT' }"));
        Assert.Equal("{ \"label\" : \"$Number\" }", Merged("{ label: '$Number' }"));

        // Selectors are checked the same way: calling a method on Iban still reads it, while an
        // anonymous type of allowed members passes without an exception.
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Invoice, object>(typeof(Invoice), i => new { i.Number, Bank = i.Iban!.ToUpper() }, NoIban));
        Builder.Verify<Invoice, object>(typeof(Invoice), i => new { i.Number, i.Amount }, NoIban);

        // An inclusion or $slice beside a computed field, and a computed _id, read the field too.
        Assert.Throws<FieldSecurityViolationException>(() => Merged("{ Iban: 1, label: '$Number' }"));
        Assert.Throws<FieldSecurityViolationException>(() => Merged("{ Iban: { $slice: 1 } }"));
        Assert.Throws<FieldSecurityViolationException>(() => Merged("{ _id: '$Iban', Number: 1 }"));
        // The whole entity, a nested lambda, an array and a nested member binding read it as well.
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Invoice, Invoice>(typeof(Invoice), i => i, NoIban));
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Invoice, object>(typeof(Invoice), i => new[] { 1 }.Select(n => i.Iban), NoIban));
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Invoice, object>(typeof(Invoice), i => new[] { i.Iban }, NoIban));
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Invoice, Contact>(typeof(Invoice), i => new Contact { Home = { Street = i.Iban } }, NoIban));

        // A parent document of a denied path holds it, whether a reference or a selector reads it.
        var contact = Fields.Schemas.For<Contact>();
        // A mask over Contact that denies only Home.Street; Home itself stays allowed, yet reading
        // Home would hand back Street.
        var noStreet = FieldMask.FromIndices(contact.Count, Enumerable.Range(0, contact.Count).Where(i => contact[i].FieldPath != "Home.Street"));
        Assert.Throws<FieldSecurityViolationException>(() =>
            Builder.Merge<Contact>(typeof(Contact), new BsonDocumentProjectionDefinition<Contact>(BsonDocument.Parse("{ h: '$Home' }")), noStreet));
        Assert.Throws<FieldSecurityViolationException>(() => Builder.Verify<Contact, Address?>(typeof(Contact), c => c.Home, noStreet));
    }
}

public class FieldWriteGuardTests
{
    /// <summary>
    /// The guard's log lines are captured here, so the tests can check its warnings as text.
    /// </summary>
    private readonly ConcurrentQueue<string> _logs = new();

    /// <summary>
    /// Enforce mode with Strip unless a test passes the mode or violation behaviour it needs.
    /// </summary>
    private FieldWriteGuard Guard(FieldSecurityMode mode = FieldSecurityMode.Enforce, FieldWriteViolationBehaviour violation = FieldWriteViolationBehaviour.Strip) => new(
        Fields.Schemas,
        Options.Create(new MongoDbRepositoryOptions { FieldSecurityMode = mode, WriteViolation = violation }),
        CapturingLoggerProvider.For<FieldWriteGuard>(_logs));

    private static string Render(UpdateDefinition<Invoice> update) =>
        update.Render(new RenderArgs<Invoice>(BsonSerializer.SerializerRegistry.GetSerializer<Invoice>(), BsonSerializer.SerializerRegistry)).ToString()!;

    private static UpdateDefinition<Invoice> Update(string json) => new BsonDocumentUpdateDefinition<Invoice>(BsonDocument.Parse(json));

    [Fact]
    public void Denied_fields_are_stripped_or_thrown_and_a_rename_onto_one_is_a_write_to_it()
    {
        var all = FieldMask.All(Fields.Invoice.Count);
        // Either mask can deny: here the first one denies Iban, and below the second one denies
        // Number. $set keeps Number, the $rename onto Iban is dropped whole, and $currentDate is
        // untouched.
        var stripped = Guard().Enforce(Update("{ $set: { Number: 'N', Iban: 'X' }, $rename: { Customer: 'Iban' }, $currentDate: { CreateDate: true } }"), Fields.AllBut("Iban"), all);
        Assert.Equal("{ \"$set\" : { \"Number\" : \"N\" }, \"$currentDate\" : { \"CreateDate\" : true } }", Render(stripped));
        Assert.Contains(_logs, log => log.Contains("stripped") && log.Contains("Iban"));

        // With Throw the same kind of denial becomes an exception naming the path, here Number.
        var thrown = Assert.Throws<FieldSecurityViolationException>(() =>
            Guard(violation: FieldWriteViolationBehaviour.Throw).Enforce(Update("{ $set: { Number: 'N' } }"), all, Fields.AllBut("Number")));
        Assert.Equal(["Number"], thrown.DeniedFieldPaths);
    }

    [Fact]
    public void Unknown_operators_pass_with_a_warning_nothing_left_is_refused_and_shadow_sends_the_original()
    {
        var all = FieldMask.All(Fields.Invoice.Count);
        var noIban = Fields.AllBut("Iban");
        // An operator the guard does not know passes through untouched and is only logged. A $set
        // whose only field is denied leaves nothing to send, so even Strip refuses it.
        Assert.Equal("{ \"$weird\" : { \"Iban\" : 1 } }", Render(Guard().Enforce(Update("{ $weird: { Iban: 1 } }"), noIban, all)));
        Assert.Contains(_logs, log => log.Contains("$weird"));
        Assert.Throws<FieldSecurityViolationException>(() => Guard().Enforce(Update("{ $set: { Iban: 'X' } }"), noIban, all));

        var original = Update("{ $set: { Iban: 'X' } }");
        // Shadow hands back the very same instance and only logs what Enforce would have refused.
        Assert.Same(original, Guard(FieldSecurityMode.Shadow).Enforce(original, noIban, all));
        Assert.Contains(_logs, log => log.Contains("would have been refused"));

        // A pipeline update names no field paths, so it too is carried through with a warning.
        var pipeline = Builders<Invoice>.Update.Pipeline(new[] { BsonDocument.Parse("{ $set: { Number: 'N' } }") });
        Assert.Same(pipeline, Guard().Enforce(pipeline, noIban, all));
        Assert.Contains(_logs, log => log.Contains("pipeline update"));
    }

    [Fact]
    public void An_insert_is_refused_only_for_a_populated_denied_field()
    {
        // Iban and Amount are denied, yet setting only Number passes; setting both denied fields
        // throws, listing the paths in ordinal order.
        Guard().EnforceInsert(new Invoice { Number = "N" }, Fields.AllBut("Iban", "Amount"));
        var error = Assert.Throws<FieldSecurityViolationException>(() => Guard().EnforceInsert(new Invoice { Iban = "X", Amount = 1m }, Fields.AllBut("Iban", "Amount")));
        Assert.Equal(["Amount", "Iban"], error.DeniedFieldPaths);
    }
}

public class FeatureAndColumnPolicyTests
{
    [Fact]
    public void Feature_ids_come_from_objects_by_property_any_case_and_from_strings()
    {
        // An array of objects with FeatureId in any case, plus plain strings. a, b and 7 (a number
        // inside the property, kept as text) survive; the bare 3, the blank id and null are
        // skipped.
        Assert.Equal(["a", "b", "7"], Policy.KeyStoreUserFeatureProvider.ParseFeatureIds("""[{"FeatureId":"a"},"b",3,{"featureid":7},{"FeatureId":" "},null]""", "FeatureId"));
        // A lone object is not an array, and text that is not JSON fails to parse; both give no
        // ids rather than an error.
        Assert.Empty(Policy.KeyStoreUserFeatureProvider.ParseFeatureIds("""{"FeatureId":"a"}""", "FeatureId"));
        Assert.Empty(Policy.KeyStoreUserFeatureProvider.ParseFeatureIds("not json", "FeatureId"));
    }

    [Fact]
    public void Column_permissions_project_to_classifications_and_grants_by_token_suffix()
    {
        var options = new EntityColumnPermissionSourceOptions { CollectionName = "c" };
        var source = new List<EntityColumnPermission>
        {
            new()
            {
                EntityName = "Invoice",
                Attributes =
                [
                    new ColumnPermission { ColumnName = "Iban", Permissions = [" Fin_Read", "Admin"] },
                    new ColumnPermission { ColumnName = "Iban", Permissions = ["Fin_Update"] },
                    new ColumnPermission { ColumnName = "Number", Permissions = [] },
                    new ColumnPermission { ColumnName = "", Permissions = ["X_Read"] },
                    new ColumnPermission { ColumnName = "Customer", Permissions = ["Sales"] },
                ],
            },
            new() { EntityName = null!, Attributes = [new ColumnPermission { ColumnName = "Lost", Permissions = ["Y"] }] },
        };

        // Both Iban rows merge: their tokens are trimmed, sorted and joined with | into one
        // classification. Number has no tokens and gets NoPermissions. The blank column and the
        // entity with no name are dropped, leaving three configured paths.
        var snapshot = EntityColumnPermissionPolicyStore.Project("t", source, options);
        Assert.Equal("Admin|Fin_Read|Fin_Update", snapshot.GetConfiguredClassification("Invoice", "Iban"));
        Assert.Equal(EntityColumnPermissionPolicyStore.NoPermissions, snapshot.GetConfiguredClassification("Invoice", "Number"));
        Assert.Equal(["Customer", "Iban", "Number"], snapshot.GetConfiguredFieldPaths("Invoice").Order());
        // A token ending in _Read is granted only for Read, and one ending in _Update only for
        // Update. Admin has no such suffix and is granted for Read, Update and Properties alike.
        // Sales answers Properties even for Note, but not Insert.
        Assert.Equal(["Admin", "Fin_Read"], snapshot.GetGrantedFeatures("Admin|Fin_Read|Fin_Update", FieldOperation.Read, "Invoice").Order());
        Assert.Equal(["Admin", "Fin_Update"], snapshot.GetGrantedFeatures("Admin|Fin_Read|Fin_Update", FieldOperation.Update, "Invoice").Order());
        Assert.Equal(["Sales"], snapshot.GetGrantedFeatures("Sales", FieldOperation.Properties, "Note"));
        Assert.Equal(["Admin"], snapshot.GetGrantedFeatures("Admin|Fin_Read|Fin_Update", FieldOperation.Properties, "Invoice"));
        Assert.Empty(snapshot.GetGrantedFeatures("Sales", FieldOperation.Insert, "Invoice"));
        // The version is computed from the source, so projecting the same rows again gives the
        // same version.
        Assert.Equal(snapshot.Version, EntityColumnPermissionPolicyStore.Project("t", source, options).Version);
    }
}

public class FieldPolicyStoreTests
{
    [Fact]
    public async Task A_bump_is_seen_by_another_instance_once_the_published_version_moves()
    {
        using var host = new TestHost();
        host.As("root", "tenantadmin");
        // A zero poll interval makes each GetAsync check the published version again.
        var options = Options.Create(new MongoDbRepositoryOptions { PolicyVersionPollInterval = TimeSpan.Zero });
        FieldPolicyStore Store(IKeyStore? keys) => new(host.Services.GetRequiredService<IFinMongoDbDataContextProvider>(),
            host.Services.GetRequiredService<ICollectionNameResolver>(), options, NullLogger<FieldPolicyStore>.Instance, keys);
        var keys = host.Services.GetRequiredService<IKeyStore>();
        // writer and reader share the key store that publishes versions; unversioned has none.
        var (writer, reader, unversioned) = (Store(keys), Store(keys), Store(null));

        Assert.Equal(0, (await reader.GetAsync(host.Tenant)).Version);
        // unversioned loads its snapshot before the rule is inserted.
        await unversioned.GetAsync(host.Tenant);
        // The rule goes straight into the collection with no bump, so only a version change lets a
        // reader pick it up.
        await host.Services.GetRequiredService<IFinMongoDbDataContextProvider>().GetTenantDataContext(host.Tenant)
            .GetCollection<FieldClassification>("FieldClassifications")
            .InsertOneAsync(new FieldClassification { ItemId = "r", TenantId = host.Tenant, EntityName = "Invoice", FieldPath = "Number", Classification = "Pii" });

        // Each bump publishes the next version, 1 and then 2.
        Assert.Equal(1, await writer.BumpVersionAsync(host.Tenant));
        Assert.Equal(2, await writer.BumpVersionAsync(host.Tenant));
        // The reader sees version 2 together with the inserted rule.
        var reloaded = await reader.GetAsync(host.Tenant);
        Assert.Equal((2L, "Pii"), (reloaded.Version, reloaded.GetConfiguredClassification("Invoice", "Number")));
        // With no key store this instance never sees a published version and stays at 0.
        Assert.Equal(0, (await unversioned.GetAsync(host.Tenant)).Version);
    }
}
