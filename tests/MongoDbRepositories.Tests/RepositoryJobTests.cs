/*
 * Tests for the repository, each against a TestHost whose options are set per test. Most start
 * from ClerkHostAsync, which seeds clerk read and write settings for Invoice and, when asked, puts
 * Iban alone under field security. It then inserts three invoices as a clerk: A-1 acme 10.5, A-2
 * acme 2 and A-3 zeta 7.25. Tests switch the caller with As, or set Contexts.Current, to check
 * that reads, counts, updates, deletes, soft deletes, upserts, bulk writes, aggregations, BSON
 * reads, the query builder and raw collection access follow row rules, field rules and create
 * checks. Several tests compare an Enforce host with one where field security is on but not
 * enforcing.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;

namespace MongoDbRepositories.Tests;

/// <summary>
/// One short test a job of the repository, through the services as a host registers them and the
/// real driver against the stand-in server.
/// </summary>
public class RepositoryJobTests
{
    /// <summary>
    /// Alice (clerk) writes three invoices that clerks may read, update and delete. With
    /// <paramref name="guardIban"/>, only Iban is under field security: Financial, granted for every
    /// operation to the "finance" feature, which Alice holds.
    /// </summary>
    private static async Task<TestHost> ClerkHostAsync(Action<MongoDbRepositoryOptions>? configure = null, bool guardIban = false)
    {
        // A null configure leaves the host's default options.
        var host = new TestHost(configure);
        // Settings are seeded before the inserts below, so the documents are stamped from them; J2
        // checks that every stored invoice carries RolesAllowedToRead ["clerk"].
        await host.SeedSettingsAsync<Invoice>(writeRoles: ["clerk"], readRoles: ["clerk"]);
        host.As("alice", "clerk");
        if (guardIban)
        {
            // Entity-wide scope is switched off first and then only the Iban path is switched on,
            // leaving every other field of Invoice outside field security.
            await host.Admin.SetScopeAsync(nameof(Invoice), null!, enabled: false);
            await host.Admin.SetScopeAsync(nameof(Invoice), nameof(Invoice.Iban), enabled: true);
            // Insert and Update are granted besides Read so that the seeding inserts below, which
            // all carry an Iban, are made by a caller holding the granted feature.
            foreach (var operation in new[] { FieldOperation.Read, FieldOperation.Insert, FieldOperation.Update })
                await host.Admin.GrantClassificationToFeatureAsync("Financial", "finance", operation);
            await host.GrantFeaturesAsync("alice", "finance");
        }
        // The amounts give the numbers used later: the total is 10.5 + 2 + 7.25 = 19.75, acme sums
        // to 12.5, and ascending by amount the order is A-2, A-3, A-1.
        await host.Repository.InsertManyAsync(
        [
            new Invoice { Number = "A-1", Customer = "acme", Amount = 10.5m, Iban = "DE01" },
            new Invoice { Number = "A-2", Customer = "acme", Amount = 2m, Iban = "DE02" },
            new Invoice { Number = "A-3", Customer = "zeta", Amount = 7.25m, Iban = "DE03" },
        ]);
        return host;
    }

    [Fact]
    public async Task J2_insert_stamps_and_enforces_the_create_check()
    {
        // The create check is enforced, and the seeding clerk passes it through the seeded write
        // role.
        using var host = await ClerkHostAsync(options => options.CreatePermission = CreatePermissionMode.Enforce);
        // Row security is turned off so that the count covers all stored invoices rather than
        // those visible to the caller.
        var stored = await host.Repository.FindAllAsync<Invoice>(applyRowLevelSecurity: false);
        Assert.Equal(3, stored.Count);
        Assert.All(stored, invoice =>
        {
            Assert.False(string.IsNullOrEmpty(invoice.ItemId));
            Assert.Equal(host.Tenant, invoice.TenantId);
            Assert.Equal("alice", invoice.CreatedBy);
            Assert.Equal(["clerk"], invoice.RolesAllowedToRead);
        });

        // A caller with neither a system role nor a writing role is refused, and nothing is written.
        host.As("bob", "guest");
        // Both the async and the sync insert are refused, and the later count stays at 3, so
        // neither wrote a document.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Repository.InsertOneAsync(new Invoice { Number = "B-1" }));
        Assert.Throws<InvalidOperationException>(() => host.Repository.InsertOne(new Invoice { Number = "B-2" }));
        Assert.Equal(3, await host.Repository.GetDocumentCountAsync<Invoice>(_ => true, applyRowLevelSecurity: false));

        // Without settings the creator's id is the only grant; in Shadow the refusal is only logged.
        using var shadow = new TestHost(options => options.CreatePermission = CreatePermissionMode.Shadow);
        shadow.As("carol", "guest");
        await shadow.Repository.InsertOneAsync(new Note { Text = "hello" });
        var note = Assert.Single(await shadow.Repository.FindAllAsync<Note>());
        Assert.Equal(["carol"], note.IdsAllowedToRead);
        Assert.Contains(shadow.Logs, log => log.Contains("Would refuse create of Note"));
    }

    [Fact]
    public async Task J3_reads_see_only_the_tenant_documents_the_caller_may_read()
    {
        // With soft-deleted documents excluded by default, A-3 drops out of every read below once
        // it is marked. That gives counts of 2, and only A-1 (10.5) matches Amount > 5.
        using var host = await ClerkHostAsync(options => options.ExcludeSoftDeletedByDefault = true);
        var repository = host.Repository;
        await repository.SoftDeleteAsync<Invoice>(i => i.Number == "A-3");

        Assert.Equal(2, repository.GetDocumentCount<Invoice>(_ => true));
        Assert.Equal(2, repository.GetCountByFilterDefinition(Builders<Invoice>.Filter.Empty));
        Assert.Equal(2, await repository.GetCountByFilterDefinitionAsync(Builders<Invoice>.Filter.Empty));
        Assert.Equal("A-1", repository.FindOne<Invoice>(i => i.Amount > 5)!.Number);
        Assert.Equal(2, repository.Find<Invoice>(i => i.Customer == "acme").Count);
        Assert.Equal(2, (await repository.FindAsync<Invoice>(i => i.Customer == "acme")).Count);
        Assert.Equal(2, repository.FindAll<Invoice>().Count);
        // Sorted descending by amount over the two visible documents, the order is A-1 (10.5),
        // then A-2 (2).
        var sorted = await repository.FindWithOptionAsync<Invoice>(_ => true,
            new FindOptions<Invoice, Invoice> { Sort = Builders<Invoice>.Sort.Descending(i => i.Amount) });
        Assert.Equal(["A-1", "A-2"], sorted.Select(i => i.Number));
        Assert.True(repository.Exists<Invoice>(i => i.Number == "A-2"));
        Assert.False(await repository.ExistsAsync<Invoice>(i => i.Number == "A-3"));
        Assert.True(await repository.ExistsAllAsync<Invoice>(_ => true, 2));

        // Another user of the tenant without the role, and a user of another tenant, see nothing.
        host.As("bob", "guest");
        Assert.Empty(await repository.FindAllAsync<Invoice>());
        // Even with row security off this counts 2, not 3, so the default soft-delete exclusion
        // still applies when row rules are skipped.
        Assert.Equal(2, await repository.GetDocumentCountAsync<Invoice>(_ => true, applyRowLevelSecurity: false));
        // Setting the context directly keeps the same user and role but changes the tenant, and
        // the clerk role no longer reaches the documents.
        host.Contexts.Current = new() { TenantId = "other-" + host.Tenant, UserId = "alice", Roles = ["clerk"] };
        Assert.Empty(await repository.FindAllAsync<Invoice>());
    }

    [Fact]
    public async Task J4_field_security_hides_and_refuses_a_field_no_held_feature_grants()
    {
        using var host = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        var repository = host.Repository;
        // This clerk can read the rows through the role but holds no feature granted the Iban
        // classification.
        host.As("dora", "clerk");

        var invoices = await repository.FindAsync<Invoice>(_ => true);
        Assert.Equal(3, invoices.Count);
        Assert.All(invoices, invoice => Assert.Null(invoice.Iban));
        Assert.NotNull(invoices[0].Number);
        // A typed projection that selects the guarded field is refused with an exception instead
        // of returning nulls.
        await Assert.ThrowsAsync<FieldSecurityViolationException>(() =>
            repository.FindWithProjectionAsync<Invoice, string?>(_ => true, i => i.Iban));
        // A path-keyed selection is narrowed rather than refused.
        var selected = await repository.FindWithFieldsAsync<Invoice>(_ => true, ["Number", "Iban"]);
        Assert.All(selected, invoice => Assert.Equal((true, null), (invoice.Number is not null, invoice.Iban)));
        // An inclusion projection that leaves out Iban is allowed and returns all three rows.
        var numbers = repository.FindWithProjection<Invoice, BsonDocument>(_ => true,
            Builders<Invoice>.Projection.Include(i => i.Number));
        Assert.Equal(3, numbers.Count);
        var one = await repository.FindOneWithFieldsAsync<Invoice>(i => i.Number == "A-1", ["Number"]);
        Assert.Equal("A-1", one!.Number);

        // A feature from the key store that is granted the classification shows the field.
        host.As("alice", "clerk");
        Assert.All(await repository.FindAsync<Invoice>(_ => true), invoice => Assert.NotNull(invoice.Iban));

        // Shadow returns the field and logs what would be hidden.
        using var shadow = await ClerkHostAsync(options => options.EnableFieldLevelSecurity = true, guardIban: true);
        shadow.As("dora", "clerk");
        Assert.All(await shadow.Repository.FindAsync<Invoice>(_ => true), invoice => Assert.NotNull(invoice.Iban));
        Assert.Contains(shadow.Logs, log => log.Contains("Iban"));
    }

    [Fact]
    public async Task J5_paging_returns_the_page_in_order_and_the_secured_total()
    {
        using var host = await ClerkHostAsync();
        var sort = Builders<Invoice>.Sort.Ascending(i => i.Amount);

        // Pages start at 1. Ascending by amount the order is A-2, A-3, A-1, so page 2 of size 2
        // holds only A-1, while the total still counts all 3 visible documents.
        var (items, total) = await host.Repository.FindPagedAsync(Builders<Invoice>.Filter.Empty, 2, 2, sort);
        Assert.Equal(3, total);
        Assert.Equal(["A-1"], items.Select(i => i.Number));

        // Here the projection comes before the page and size. Page 1 of size 2 gives A-2 and A-3,
        // projected to their numbers.
        var (numbers, count) = await host.Repository.FindPagedWithProjectionAsync(Builders<Invoice>.Filter.Empty,
            Builders<Invoice>.Projection.Expression(i => i.Number), 1, 2, sort);
        Assert.Equal(3, count);
        Assert.Equal(["A-2", "A-3"], numbers);

        // Page 0 is out of range, because numbering starts at 1.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            host.Repository.FindPagedAsync(Builders<Invoice>.Filter.Empty, 0, 2, sort));
    }

    [Fact]
    public async Task J6_updates_change_only_permitted_documents_and_stamp_audit_fields()
    {
        using var host = await ClerkHostAsync(options =>
        {
            options.RefusePermissionFieldWrites = true;
            options.CreatePermission = CreatePermissionMode.Enforce;
        });
        var repository = host.Repository;

        // Three forms of update are shown: an UpdateDefinition, a partial Invoice, and a
        // dictionary keyed by field name. Each changes exactly one document.
        Assert.Equal(1, await repository.UpdateOneAsync<Invoice>(i => i.Number == "A-1", Builders<Invoice>.Update.Set(i => i.Customer, "beta")));
        Assert.Equal(1, await repository.UpdateOneAsync<Invoice>(i => i.Number == "A-2", new Invoice { Customer = "gamma" }));
        Assert.Equal(1, await repository.UpdateOneAsync<Invoice>(i => i.Number == "A-3", new Dictionary<string, object> { ["Customer"] = "delta" }));
        // The increment adds 1 to all three amounts, so A-3 goes from 7.25 to 8.25, which the read
        // below checks.
        Assert.Equal(3, await repository.UpdateManyAsync<Invoice>(_ => true, Builders<Invoice>.Update.Inc(i => i.Amount, 1m)));
        Assert.Equal(["beta", "gamma", "delta"], (await repository.FindAllAsync<Invoice>()).OrderBy(i => i.Number).Select(i => i.Customer));
        Assert.Equal(8.25m, (await repository.FindOneAsync<Invoice>(i => i.Number == "A-3"))!.Amount);

        // Refusals: permission arrays, an upsert while create checks enforce, nothing to write.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repository.UpdateManyAsync<Invoice>(_ => true, Builders<Invoice>.Update.Set(i => i.RolesAllowedToRead, new[] { "guest" })));
        // An upsert could create a document, so it is refused while the create check is enforced,
        // even though no document matches "X".
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateOneAsync<Invoice>(
            i => i.Number == "X", Builders<Invoice>.Update.Set(i => i.Customer, "x"), new UpdateOptions { IsUpsert = true }));
        // An empty Invoice and an empty dictionary give nothing to set, so both calls throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpdateOneAsync<Invoice>(_ => true, new Invoice()));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpdateManyAsync<Invoice>(_ => true, new Dictionary<string, object>()));

        // A caller without the update permission changes nothing; an update stamps who made it.
        host.As("bob", "guest");
        // A caller without the update permission gets 0 modified rather than an exception.
        Assert.Equal(0, await repository.UpdateManyAsync<Invoice>(_ => true, Builders<Invoice>.Update.Set(i => i.Customer, "bob")));
        // A caller with the admin role and no clerk role can update, and the update stamps
        // LastUpdatedBy with that caller.
        host.As("erin", "admin");
        await repository.UpdateOneAsync<Invoice>(i => i.Number == "A-1", Builders<Invoice>.Update.Set(i => i.Customer, "erin"));
        Assert.Equal("erin", (await repository.FindOneAsync<Invoice>(i => i.Number == "A-1"))!.LastUpdatedBy);
    }

    [Fact]
    public async Task J6_a_denied_field_in_an_update_is_refused_or_stripped()
    {
        // Each behaviour gets its own fresh host, so the Strip pass starts from the seeded A-1
        // with Iban "DE01".
        foreach (var behaviour in new[] { FieldWriteViolationBehaviour.Throw, FieldWriteViolationBehaviour.Strip })
        {
            using var host = await ClerkHostAsync(options =>
            {
                options.EnableFieldLevelSecurity = true;
                options.FieldSecurityMode = FieldSecurityMode.Enforce;
                options.WriteViolation = behaviour;
            }, guardIban: true);
            host.As("dora", "clerk");
            // One update both sets the guarded Iban and sets Customer, which is not guarded.
            var update = Builders<Invoice>.Update.Set(i => i.Iban, "XX").Set(i => i.Customer, "new");

            if (behaviour == FieldWriteViolationBehaviour.Throw)
            {
                await Assert.ThrowsAsync<FieldSecurityViolationException>(() => host.Repository.UpdateOneAsync<Invoice>(i => i.Number == "A-1", update));
                continue;
            }
            // Under Strip, the Iban part is dropped and Customer is still written. The raw read
            // through the unrestricted collection, which needs a reason string, confirms Customer
            // "new" and Iban still "DE01".
            Assert.Equal(1, await host.Repository.UpdateOneAsync<Invoice>(i => i.Number == "A-1", update));
            var stored = await host.Repository.GetUnrestrictedCollection<Invoice>("test reads the raw document")
                .Find(i => i.Number == "A-1").SingleAsync();
            Assert.Equal(("new", "DE01"), (stored.Customer, stored.Iban));
        }
    }

    [Fact]
    public async Task J7_deletes_remove_only_permitted_documents()
    {
        using var host = await ClerkHostAsync();
        var repository = host.Repository;

        host.As("bob", "guest");
        // A caller without the delete permission removes nothing and gets 0 rather than an error.
        Assert.Equal(0, await repository.DeleteManyAsync<Invoice>(_ => true));
        host.As("alice", "clerk");
        Assert.Equal(1, await repository.DeleteOneAsync<Invoice>(i => i.Number == "A-1"));
        // After A-1 is gone, A-2 is the only acme invoice left, and the DeleteMany that follows
        // takes A-3. That brings the unfiltered count to 0.
        Assert.Equal(1, repository.DeleteOne<Invoice>(i => i.Customer == "acme"));
        Assert.Equal(1, repository.DeleteMany<Invoice>(_ => true));
        Assert.Equal(0, await repository.GetDocumentCountAsync<Invoice>(_ => true, applyRowLevelSecurity: false));
    }

    [Fact]
    public async Task J8_soft_delete_and_restore_flip_the_mark_on_permitted_documents()
    {
        using var host = await ClerkHostAsync();
        var repository = host.Repository;

        // With many: true, both acme invoices are marked.
        Assert.Equal(2, await repository.SoftDeleteAsync<Invoice>(i => i.Customer == "acme", many: true));
        Assert.Equal(2, (await repository.Query<Invoice>().IncludeDeleted().Where(i => i.IsMarkedToDelete).ToListAsync()).Count);
        // The restore filter matches both marked acme invoices, yet one is restored; the count of
        // marked documents then falls to 1.
        Assert.Equal(1, await repository.RestoreAsync<Invoice>(i => i.Customer == "acme"));
        // Soft-deleted documents are not excluded by default on this host, so a plain count can
        // still see the marked one.
        Assert.Equal(1, await repository.GetDocumentCountAsync<Invoice>(i => i.IsMarkedToDelete));
        // A BsonDocument filter carries no entity type, and this call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repository.SoftDeleteAsync(Builders<BsonDocument>.Filter.Empty));
    }

    [Fact]
    public async Task J9_upsert_updates_an_existing_item_and_inserts_a_new_one()
    {
        // The create check is off, so the upserts below can insert.
        using var host = new TestHost(options => options.CreatePermission = CreatePermissionMode.Off);
        host.As("alice", "clerk");
        var invoice = new Invoice { ItemId = "inv-1", Number = "U-1", Amount = 1m };

        // UpsertAsync returns true when it inserts and false when it updates the existing inv-1.
        Assert.True(await host.Repository.UpsertAsync(invoice));
        invoice.Amount = 5m;
        Assert.False(await host.Repository.UpsertAsync(invoice));
        await host.Repository.SaveAsync(new Invoice { ItemId = "inv-1", Number = "U-1b" });
        await host.Repository.SaveManyAsync([new Invoice { Number = "U-2" }]);
        // Two items are given, the existing inv-1 and the new inv-3, and the call returns 1.
        Assert.Equal(1, await host.Repository.UpsertManyAsync([new Invoice { ItemId = "inv-1", Number = "U-1c" }, new Invoice { ItemId = "inv-3", Number = "U-3" }]));

        var stored = await host.Repository.FindOneAsync<Invoice>(i => i.ItemId == "inv-1");
        // The amount is still 5 from the second upsert, although the later Save and UpsertMany
        // items for inv-1 set no Amount. The final number is U-1c, and the count covers inv-1, U-2
        // and inv-3.
        Assert.Equal(("U-1c", 5m, "alice"), (stored!.Number, stored.Amount, stored.LastUpdatedBy));
        Assert.Equal(3, await host.Repository.GetDocumentCountAsync<Invoice>(_ => true));
    }

    [Fact]
    public async Task J10_bulk_write_secures_every_model()
    {
        using var host = await ClerkHostAsync();
        var repository = host.Repository;
        // These four models produce one count each: one insert, one match and modification on A-1,
        // one replacement that matches nothing and so counts as unmatched, and one delete of the
        // zeta invoice A-3.
        var models = new WriteModel<Invoice>[]
        {
            new InsertOneModel<Invoice>(new Invoice { Number = "B-1", Amount = 1m }),
            new UpdateOneModel<Invoice>(Builders<Invoice>.Filter.Eq(i => i.Number, "A-1"), Builders<Invoice>.Update.Set(i => i.Customer, "bulk")),
            new ReplaceOneModel<Invoice>(Builders<Invoice>.Filter.Eq(i => i.Number, "nope"), new Invoice { Number = "R" }),
            new DeleteManyModel<Invoice>(Builders<Invoice>.Filter.Eq(i => i.Customer, "zeta")),
        };

        var outcome = await repository.BulkWriteAsync(models);
        Assert.Equal((1, 1, 1, 1, 1), (outcome.InsertedCount, outcome.MatchedCount, outcome.ModifiedCount, outcome.DeletedCount, outcome.UnmatchedModels));
        var inserted = await repository.FindOneAsync<Invoice>(i => i.Number == "B-1");
        Assert.Equal("alice", inserted!.CreatedBy);

        // A caller without the permissions matches nothing; an upsert model is refused before anything is sent.
        host.As("bob", "guest");
        var denied = await repository.BulkWriteAsync(new WriteModel<Invoice>[] { new DeleteManyModel<Invoice>(Builders<Invoice>.Filter.Empty) });
        Assert.Equal(0, denied.DeletedCount);
        host.As("alice", "clerk");
        // The batch holds an upsert model, so the whole batch is refused before the delete in it
        // runs. The count stays at 3: the seeded 3, plus B-1, minus A-3.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.BulkWriteAsync(new WriteModel<Invoice>[]
        {
            new DeleteManyModel<Invoice>(Builders<Invoice>.Filter.Empty),
            new UpdateOneModel<Invoice>(Builders<Invoice>.Filter.Empty, Builders<Invoice>.Update.Set(i => i.Customer, "u")) { IsUpsert = true },
        }));
        Assert.Equal(3, await repository.GetDocumentCountAsync<Invoice>(_ => true));
        // An empty batch is accepted and reported as acknowledged.
        Assert.True((await repository.BulkWriteAsync(Array.Empty<WriteModel<Invoice>>())).IsAcknowledged);

        // A replacement is stamped as an update is.
        var numberA1 = Builders<Invoice>.Filter.Eq(i => i.Number, "A-1");
        host.As("erin", "clerk");
        var read = await repository.FindOneAsync<Invoice>(i => i.Number == "A-1");
        // The document read back is replaced unchanged. The replacement still counts as an update
        // and stamps the replacing caller.
        Assert.Equal(1, (await repository.BulkWriteAsync(new WriteModel<Invoice>[] { new ReplaceOneModel<Invoice>(numberA1, read!) })).MatchedCount);
        Assert.Equal("erin", (await repository.FindOneAsync<Invoice>(i => i.Number == "A-1"))!.LastUpdatedBy);

        // Update and replace models meet the permission-array refusal as single updates do.
        using var refusing = await ClerkHostAsync(options => options.RefusePermissionFieldWrites = true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => refusing.Repository.BulkWriteAsync(new WriteModel<Invoice>[]
            { new UpdateManyModel<Invoice>(numberA1, Builders<Invoice>.Update.Set(i => i.RolesAllowedToRead, new[] { "guest" })) }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => refusing.Repository.BulkWriteAsync(new WriteModel<Invoice>[]
            { new ReplaceOneModel<Invoice>(numberA1, new Invoice { Number = "R" }) }));

        // They meet the field guard too: a replacement writes, or erases, the field Dora may not write.
        using var enforcing = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        enforcing.As("dora", "clerk");
        await Assert.ThrowsAsync<FieldSecurityViolationException>(() => enforcing.Repository.BulkWriteAsync(new WriteModel<Invoice>[]
            { new UpdateOneModel<Invoice>(numberA1, Builders<Invoice>.Update.Set(i => i.Iban, "XX")) }));
        await Assert.ThrowsAsync<FieldSecurityViolationException>(() => enforcing.Repository.BulkWriteAsync(new WriteModel<Invoice>[]
            { new ReplaceOneModel<Invoice>(numberA1, new Invoice { Number = "R" }) }));
    }

    [Fact]
    public async Task J11_aggregations_count_and_sum_readable_documents_only()
    {
        using var host = await ClerkHostAsync();
        var repository = host.Repository;

        // Invoices are grouped by Customer, giving acme with 2 and zeta with 1 over the readable
        // documents.
        var counts = await repository.GetDistinctCountByFieldAsync<Invoice>(_ => true, "Customer", "Number");
        Assert.Equal(["acme:2", "zeta:1"], counts.Select(d => $"{d["_id"]}:{d["count"]}"));
        Assert.Equal(2, repository.GetDistinctCountByField<Invoice>(_ => true, "Customer", "").Count);
        using var customers = await repository.GetDistinctValueByFieldAsync<Invoice, string?>(new ExpressionFieldDefinition<Invoice, string?>(i => i.Customer), Builders<Invoice>.Filter.Empty);
        Assert.Equal(["acme", "zeta"], (await customers.ToListAsync()).Order());
        Assert.Equal(19.75m, await repository.AggregateSumAsync<Invoice>(_ => true, i => i.Amount));
        // With no matching documents the sum is null, not 0; the same happens below for a caller
        // who can read nothing.
        Assert.Null(await repository.AggregateSumAsync<Invoice>(i => i.Customer == "none", i => i.Amount));
        // Grouped by customer, acme sums 10.5 + 2 = 12.5.
        var grouped = await repository.AggregateGroupedSumAsync<Invoice, string>(_ => true, i => i.Amount, i => i.Customer!);
        Assert.Equal(12.5m, grouped["acme"]);
        // An aggregation with no stages returns all 3 readable invoices.
        Assert.Equal(3, repository.Aggregate<Invoice>().ToList().Count);
        var big = await repository.AggregateAsync<Invoice, BsonDocument>([BsonDocument.Parse("{ $match: { Customer: 'acme' } }")]);
        Assert.Equal(2, big.Count);
        // A pipeline with an $out stage is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repository.AggregateAsync<Invoice, BsonDocument>([BsonDocument.Parse("{ $out: 'copy' }")]));

        host.As("bob", "guest");
        Assert.Null(await repository.AggregateSumAsync<Invoice>(_ => true, i => i.Amount));

        // While enforcing, a pipeline's stages see documents without the field the caller may not read.
        using var enforcing = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        enforcing.As("dora", "clerk");
        // Even an empty pipeline returns documents without Iban under Enforce, so the masking
        // comes from the repository rather than from the caller's stages.
        var masked = await enforcing.Repository.AggregateAsync<Invoice, BsonDocument>([]);
        Assert.Equal(3, masked.Count);
        Assert.All(masked, invoice => Assert.False(invoice.Contains("Iban")));
    }

    [Fact]
    public async Task J12_bson_reads_by_collection_name_get_the_typed_row_filter()
    {
        using var host = await ClerkHostAsync();
        var repository = host.Repository;
        var all = Builders<BsonDocument>.Filter.Empty;
        var byAmount = Builders<BsonDocument>.Sort.Ascending("Amount");

        // The name "Invoices" maps back to Invoice, so BSON reads by name get the same row filter
        // as typed reads.
        Assert.Equal(3, (await repository.FindBsonAsync("Invoices", all)).Count);
        Assert.Equal("A-2", (await repository.FindOneBsonAsync("Invoices", Builders<BsonDocument>.Filter.Eq("Amount", 2m)))!["Number"]);
        // The arguments are filter, no projection, sort, page 1 and size 2. Ascending by amount,
        // the first row is A-2 (2), and the total is 3 as a long.
        var (page, total) = await repository.FindBsonPagedAsync("Invoices", all, null, byAmount, 1, 2);
        Assert.Equal((3L, "A-2"), (total, page[0]["Number"].AsString));
        var groups = await repository.AggregateBsonAsync("Invoices", [BsonDocument.Parse("{ $group: { _id: '$Customer' } }")]);
        Assert.Equal(2, groups.Count);

        host.As("bob", "guest");
        Assert.Empty(await repository.FindBsonAsync("Invoices", all));

        // An unmapped collection is read with a warning, and refused while field security enforces.
        Assert.Empty(await repository.FindBsonAsync("Unmapped", all));
        Assert.Contains(host.Logs, log => log.Contains("'Unmapped' could not be matched"));
        // While enforcing, an inclusion comes back without the field the caller may not read.
        using var enforcing = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        enforcing.As("dora", "clerk");
        // Iban is asked for explicitly but is still left out of every returned document.
        var numbers = await enforcing.Repository.FindBsonAsync("Invoices", all, new BsonDocument { { "Number", 1 }, { "Iban", 1 } });
        Assert.All(numbers, invoice => Assert.Equal((true, false), (invoice.Contains("Number"), invoice.Contains("Iban"))));
        // Under Enforce, the unmapped name is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(() => enforcing.Repository.FindBsonAsync("Unmapped", all));
        // With the whole entity under the policy, Dora's mask includes _id alone and Alice's Iban
        // besides; neither an inclusion nor an exclusion by the caller widens them.
        await enforcing.Admin.SetScopeAsync(nameof(Invoice), null!, enabled: true);
        var customers = await enforcing.Repository.FindBsonAsync("Invoices", all, new BsonDocument("Customer", 1));
        enforcing.As("alice", "clerk");
        var withoutIban = await enforcing.Repository.FindBsonAsync("Invoices", all, new BsonDocument("Iban", 0));
        // Each of the two reads returns 3 invoices, and none of them carries Customer once the
        // whole entity is in scope, so 3 + 3 = 6.
        Assert.Equal(6, customers.Concat(withoutIban).Count(invoice => !invoice.Contains("Customer")));
    }

    [Fact]
    public async Task J13_query_builder_composes_secured_queries_immutably()
    {
        using var host = await ClerkHostAsync(options => options.ExcludeSoftDeletedByDefault = true);
        var repository = host.Repository;
        await repository.SoftDeleteAsync<Invoice>(i => i.Number == "A-2");

        // Where, Skip, Take and the other builder calls return new builders, so query keeps only
        // its sort, and acme adds the filter on top of it.
        var query = repository.Query<Invoice>().OrderByDescending(i => i.Amount);
        var acme = query.Where(i => i.Customer == "acme");
        // A-2 is soft-deleted and excluded by default, leaving A-1 (10.5) and A-3 (7.25) in
        // descending order.
        Assert.Equal(["A-1", "A-3"], (await query.ToListAsync()).Select(i => i.Number));
        Assert.Equal(["A-1"], (await acme.ToListAsync()).Select(i => i.Number));
        Assert.Equal("A-3", (await query.Skip(1).Take(1).FirstOrDefaultAsync())!.Number);
        // IncludeDeleted brings A-2 back, so ascending by amount the order is A-2, A-3, A-1.
        Assert.Equal(["A-2", "A-3", "A-1"], (await repository.Query<Invoice>().IncludeDeleted().OrderBy(i => i.Amount)
            .SelectAsync(Builders<Invoice>.Projection.Expression(i => i.Number))));
        Assert.Equal(["acme", "zeta"], (await query.DistinctAsync(i => i.Customer)).Order());
        Assert.Equal(2, await query.CountAsync());
        Assert.True(await query.SortBy(Builders<Invoice>.Sort.Ascending(i => i.Number)).AnyAsync());

        host.As("bob", "guest");
        // The query was built while a clerk was the caller, yet it returns nothing after the
        // switch, because the current caller is applied when it runs.
        Assert.False(await query.AnyAsync());

        // A selection goes through the read mask as the plain list does.
        using var enforcing = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        enforcing.As("dora", "clerk");
        var selected = await enforcing.Repository.Query<Invoice>().OrderBy(i => i.Amount)
            .SelectAsync<BsonDocument>(new BsonDocument { { "Number", 1 }, { "Iban", 1 } });
        Assert.All(selected, invoice => Assert.Equal((true, false), (invoice.Contains("Number"), invoice.Contains("Iban"))));
    }

    [Fact]
    public async Task J14_raw_collection_access_is_policed_while_field_security_is_on()
    {
        using var host = await ClerkHostAsync(options =>
        {
            options.EnableFieldLevelSecurity = true;
            options.FieldSecurityMode = FieldSecurityMode.Enforce;
        }, guardIban: true);
        // Under Enforce, the unrestricted-access call needs a reason: a blank one throws, and any
        // other returns a collection that counts all 3 stored invoices.
        Assert.Throws<InvalidOperationException>(() => host.Repository.GetCollection<Invoice>());
        Assert.Throws<ArgumentException>(() => host.Repository.GetUnrestrictedCollection<Invoice>(" "));
        var raw = host.Repository.GetUnrestrictedCollection<Invoice>("migration");
        Assert.Equal(3, await raw.CountDocumentsAsync(Builders<Invoice>.Filter.Empty));

        // Here field security is on without enforcement, so the plain collection is handed out and
        // a warning is logged instead.
        using var shadow = await ClerkHostAsync(options => options.EnableFieldLevelSecurity = true);
        Assert.Equal(3, await shadow.Repository.GetCollection<Invoice>().CountDocumentsAsync(Builders<Invoice>.Filter.Empty));
        Assert.Contains(shadow.Logs, log => log.Contains("will be refused once enforcement is on"));
    }
}
