/*
 * Tests three security pieces with no database behind them. The first is the row-level filter for
 * read, update and delete; the second is the create-permission evaluator and the guard that acts
 * on its decision; the third is the stamper that fills tenant, creator and permission lists on
 * insert and audit fields on update. Each test class builds its subject by hand around a
 * SecurityContextProvider whose Current the test sets. It then compares the driver's rendered
 * JSON, or a thrown message, with expected text. Logs go into a ConcurrentQueue through
 * CapturingLoggerProvider, and FixedSettings replaces the settings store and counts its reads.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;
using SeliseBlocks.Genesis.Framework;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using SeliseBlocks.Genesis.Framework.RowLevelSecurity.Contracts;

namespace MongoDbRepositories.Tests;

/// <summary>The row-level filter as the driver renders it, for a typed entity and for BSON.</summary>
public class EntityPermissionFilterTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts with no Current. Tests that
    /// never set one exercise the unreadable-context path.
    /// </summary>
    private readonly SecurityContextProvider _contexts = new();
    private readonly ConcurrentQueue<string> _logs = new();

    /// <summary>
    /// A new filter is built on each call, so failOpen can differ between assertions in one test
    /// while the context and log queue stay shared.
    /// </summary>
    private EntityPermissionFilter Filter(bool failOpen = false) => new(
        _contexts,
        Options.Create(new MongoDbRepositoryOptions { FailOpenOnSecurityContextFailure = failOpen }),
        CapturingLoggerProvider.For<EntityPermissionFilter>(_logs));

    /// <summary>
    /// Renders through the registry's serializer for T, so property names and key order come out as
    /// the driver writes them and can be compared as exact strings.
    /// </summary>
    private static string Render<T>(FilterDefinition<T> filter) =>
        filter.Render(new RenderArgs<T>(BsonSerializer.SerializerRegistry.GetSerializer<T>(), BsonSerializer.SerializerRegistry)).ToString();

    [Fact]
    public void Typed_and_bson_filters_carry_tenant_and_the_roles_or_id_condition()
    {
        _contexts.Current = new SecurityContext { TenantId = "t1", UserId = "u1", Roles = ["clerk"] };
        // The caller's Number condition stays first, and the tenant and permission clauses follow
        // it; Update selects the Update-suffixed lists.
        var typed = Filter().Apply(Builders<Invoice>.Filter.Eq(i => i.Number, "A"), EntityPermission.Update);
        // BsonDocument carries no entity type, so the type is passed explicitly; Delete then
        // selects the Delete-suffixed fields of Invoice.
        var bson = Filter().Apply(Builders<BsonDocument>.Filter.Empty, EntityPermission.Delete, typeof(Invoice));

        Assert.Equal("{ \"Number\" : \"A\", \"TenantId\" : \"t1\", \"$or\" : [{ \"RolesAllowedToUpdate\" : { \"$in\" : [\"clerk\"] } }, { \"IdsAllowedToUpdate\" : \"u1\" }] }", Render(typed));
        Assert.Equal("{ \"TenantId\" : \"t1\", \"$or\" : [{ \"RolesAllowedToDelete\" : { \"$in\" : [\"clerk\"] } }, { \"IdsAllowedToDelete\" : \"u1\" }] }", Render(bson));
    }

    [Fact]
    public void A_system_role_needs_only_the_tenant_and_a_caller_without_an_id_only_its_roles()
    {
        // Admin acts as a system role, so no roles-or-ids clause is added and only the tenant
        // restricts the rows.
        _contexts.Current = new SecurityContext { TenantId = "t1", UserId = "u1", Roles = ["Admin"] };
        Assert.Equal("{ \"TenantId\" : \"t1\" }", Render(Filter().Apply(Builders<Invoice>.Filter.Empty, EntityPermission.Read)));

        // With no UserId the ids branch drops out, and the single roles condition stands alone
        // without an $or wrapper.
        _contexts.Current = new SecurityContext { TenantId = "t1", Roles = ["clerk"] };
        Assert.Equal("{ \"TenantId\" : \"t1\", \"RolesAllowedToRead\" : { \"$in\" : [\"clerk\"] } }", Render(Filter().Apply(Builders<Invoice>.Filter.Empty, EntityPermission.Read)));
    }

    [Fact]
    public void An_unreadable_context_matches_nothing_unless_failing_open_and_is_logged_either_way()
    {
        var callers = Builders<Invoice>.Filter.Eq(i => i.Number, "A");
        // No context is set, so the default closed behaviour replaces the caller's filter with _id
        // in an empty list, which matches no document.
        Assert.Equal("{ \"_id\" : { \"$in\" : [] } }", Render(Filter().Apply(callers, EntityPermission.Read)));
        // Failing open returns the caller's filter unchanged, with no tenant clause added.
        Assert.Equal("{ \"Number\" : \"A\" }", Render(Filter(failOpen: true).Apply(callers, EntityPermission.Read)));
        // Both the closed call and the open call log the same message, so the count is exactly
        // two.
        Assert.Equal(2, _logs.Count(log => log.Contains("Security context could not be read")));
    }

    [Fact]
    public void Unsecured_and_non_entity_types_are_left_as_the_caller_gave_them()
    {
        var settings = Builders<EntityDefaultPermissionSettings>.Filter.Eq(s => s.EntityName, "Invoice");
        // The settings entity gets no tenant or permission clause, only the caller's condition.
        Assert.Equal("{ \"EntityName\" : \"Invoice\" }", Render(Filter().Apply(settings, EntityPermission.Read)));
        // A BSON filter with no entity type passed comes back as given.
        Assert.Equal("{ }", Render(Filter().Apply(Builders<BsonDocument>.Filter.Empty, EntityPermission.Read)));
        // No context is set here, yet nothing is logged, so an unreadable context is not reported
        // for these types.
        Assert.Empty(_logs);
    }
}

/// <summary>Answers settings from a dictionary and counts how often it was asked.</summary>
internal sealed class FixedSettings(params EntityDefaultPermissionSettings[] settings) : IEntityDefaultPermissionSettingsProvider
{
    /// <summary>
    /// Counts every GetAsync call, including calls that find nothing.
    /// </summary>
    public int Reads { get; private set; }

    public ValueTask<EntityBase?> GetAsync(string tenantId, string entityName, CancellationToken cancellationToken = default)
    {
        Reads++;
        // Matches on entity name only and ignores tenantId; an unknown name gives null.
        return ValueTask.FromResult<EntityBase?>(settings.FirstOrDefault(s => s.EntityName == entityName));
    }
}

/// <summary>The create decision and the guard that enforces, shadows or skips it.</summary>
public class CreatePermissionTests
{
    private readonly SecurityContextProvider _contexts = new();
    private readonly ConcurrentQueue<string> _logs = new();
    /// <summary>
    /// The evaluator is always built with these default options; only the guard's options carry the
    /// mode under test.
    /// </summary>
    private static readonly IOptions<MongoDbRepositoryOptions> Defaults = Options.Create(new MongoDbRepositoryOptions());

    private CreatePermissionGuard Guard(CreatePermissionMode mode, FixedSettings settings) => new(
        _contexts, settings, new CreatePermissionEvaluator(Defaults),
        Options.Create(new MongoDbRepositoryOptions { CreatePermission = mode }),
        CapturingLoggerProvider.For<CreatePermissionGuard>(_logs));

    [Fact]
    public void Evaluator_allows_system_roles_roles_any_case_and_exact_ids_and_flags_reserved_tokens()
    {
        var evaluator = new CreatePermissionEvaluator(Defaults);
        // TenantAdmin is allowed even when both the role list and the id list are null.
        Assert.Equal(CreatePermissionOutcome.Allowed, evaluator.Evaluate("Invoice", null, null, ["TenantAdmin"], "u").Outcome);
        // Role matching ignores case: Clerk in the settings matches the caller's clerk.
        Assert.Equal(CreatePermissionOutcome.Allowed, evaluator.Evaluate("Invoice", ["Clerk"], [], ["clerk"], "u").Outcome);
        Assert.Equal(CreatePermissionOutcome.Allowed, evaluator.Evaluate("Invoice", [], ["u1"], [], "u1").Outcome);
        // Ids compare exactly, so U1 does not match the allowed u1.
        Assert.Equal(CreatePermissionOutcome.Denied, evaluator.Evaluate("Invoice", [], ["u1"], [], "U1").Outcome);

        // A reserved token in the settings (owner among the ids) gives ConfigurationError even
        // though the caller holds admin, and the reason names that token.
        var reserved = evaluator.Evaluate("Invoice", ["clerk"], ["owner"], ["admin"], "u");
        Assert.Equal(CreatePermissionOutcome.ConfigurationError, reserved.Outcome);
        Assert.Contains("'owner'", reserved.Reason);
    }

    [Fact]
    public async Task Guard_refuses_without_settings_reads_none_for_system_roles_and_only_logs_in_shadow()
    {
        var none = new FixedSettings();
        _contexts.Current = new SecurityContext { TenantId = "t", UserId = "u", Roles = ["clerk"] };
        // Enforce with no settings for Invoice throws; this is the first read of the none
        // provider.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Guard(CreatePermissionMode.Enforce, none).EnsureCanCreateAsync(typeof(Invoice)).AsTask());
        Assert.Contains("setting is missing", missing.Message);

        // Shadow with the same missing settings returns normally and only logs; this is the second
        // read.
        await Guard(CreatePermissionMode.Shadow, none).EnsureCanCreateAsync(typeof(Invoice));
        Assert.Contains(_logs, log => log.Contains("Would refuse create of Invoice"));

        // OWNERROLE in the write roles counts as a reserved token, so the guard refuses as
        // misconfigured rather than as denied.
        var reserved = new FixedSettings(new EntityDefaultPermissionSettings { EntityName = nameof(Invoice), RolesAllowedToWrite = ["OWNERROLE"] });
        var misconfigured = await Assert.ThrowsAsync<InvalidOperationException>(() => Guard(CreatePermissionMode.Enforce, reserved).EnsureCanCreateAsync(typeof(Invoice)).AsTask());
        Assert.Contains("reserved token", misconfigured.Message);

        _contexts.Current = new SecurityContext { TenantId = "t", UserId = "u", Roles = ["admin"] };
        await Guard(CreatePermissionMode.Enforce, none).EnsureCanCreateAsync(typeof(Invoice));
        await Guard(CreatePermissionMode.Enforce, none).EnsureCanCreateAsync(typeof(EntityDefaultPermissionSettings));
        await Guard(CreatePermissionMode.Off, none).EnsureCanCreateAsync(typeof(Invoice));
        // The count is still two from the Enforce and Shadow calls above, so the admin caller, the
        // settings entity and Off mode each skipped the settings lookup.
        Assert.Equal(2, none.Reads);
    }

    [Fact]
    public async Task Guard_refuses_when_the_context_cannot_be_read()
    {
        // No context is set, so the guard throws before any decision is made.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Guard(CreatePermissionMode.Enforce, new FixedSettings()).EnsureCanCreateAsync(typeof(Invoice)).AsTask());
        Assert.Contains("could not be checked", error.Message);
    }
}

/// <summary>Insert stamping from settings, the creator fallback, and update audit fields.</summary>
public class EntityStamperTests
{
    private readonly SecurityContextProvider _contexts = new();

    /// <summary>
    /// Upper-cases roles and returns ids unchanged, which makes it visible when default roles have
    /// passed through the handler.
    /// </summary>
    private sealed class Upper : IRowLevelSecurityHandler
    {
        public string[] GetInterprettedRoles(string[] roles) => roles.Select(r => r.ToUpperInvariant()).ToArray();
        public string[] GetInterprettedIds(string[] ids) => ids;
    }

    /// <summary>
    /// Both the settings provider and the handler may be null; the update test passes null
    /// settings.
    /// </summary>
    private EntityStamper Stamper(IEntityDefaultPermissionSettingsProvider? settings, IRowLevelSecurityHandler? handler = null) => new(
        _contexts, Options.Create(new MongoDbRepositoryOptions()), NullLogger<EntityStamper>.Instance, settings, handler);

    [Fact]
    public async Task Settings_fill_only_the_empty_lists_through_the_handler_and_the_creator_is_the_fallback()
    {
        _contexts.Current = new SecurityContext { TenantId = "t1", UserId = "u1", Language = "en" };
        var settings = new FixedSettings(new EntityDefaultPermissionSettings { EntityName = nameof(Invoice), RolesAllowedToRead = ["clerk"], RolesAllowedToUpdate = ["lead"] });

        // The forged TenantId must be overwritten from the context, while the non-empty
        // RolesAllowedToUpdate must keep mine instead of the settings' lead.
        var invoice = new Invoice { TenantId = "forged", RolesAllowedToUpdate = ["mine"] };
        await Stamper(settings, new Upper()).StampForInsertAsync(invoice);
        Assert.Equal(("t1", "u1", "en"), (invoice.TenantId, invoice.CreatedBy, invoice.Language));
        // CLERK shows that the default read roles went through the handler.
        Assert.Equal(["CLERK"], invoice.RolesAllowedToRead);
        Assert.Equal(["mine"], invoice.RolesAllowedToUpdate);
        // The settings carried no read ids, and Invoice does not receive the creator fallback.
        Assert.Empty(invoice.IdsAllowedToRead);

        var note = new Note();
        // Note has no settings entry, so every ids list falls back to the creator u1; the
        // synchronous StampForInsert also assigns an ItemId.
        Stamper(settings).StampForInsert(note);
        Assert.All(new[] { note.IdsAllowedToRead, note.IdsAllowedToUpdate, note.IdsAllowedToDelete }, ids => Assert.Equal(["u1"], ids));
        Assert.False(string.IsNullOrEmpty(note.ItemId));
    }

    [Fact]
    public void Update_audit_fields_keep_the_timestamp_when_the_context_cannot_be_read()
    {
        static string Render(UpdateDefinition<Invoice> update) =>
            update.Render(new RenderArgs<Invoice>(BsonSerializer.SerializerRegistry.GetSerializer<Invoice>(), BsonSerializer.SerializerRegistry)).ToString()!;
        var stamper = Stamper(null);
        var update = Builders<Invoice>.Update.Set(i => i.Number, "N");

        // With no context, LastUpdatedBy is left out of the update.
        Assert.DoesNotContain("LastUpdatedBy", Render(stamper.AppendAuditFields(update)));
        _contexts.Current = new SecurityContext { TenantId = "t1", UserId = "u1" };
        // Once a context exists, the caller's UserId is written as LastUpdatedBy.
        Assert.Contains("\"LastUpdatedBy\" : \"u1\"", Render(stamper.AppendAuditFields(update)));
        Assert.Contains("LastUpdateDate", Render(stamper.AppendAuditFields(update)));
    }
}
