/*
 * Administers a tenant's field security policy, which is stored as rule, grant and audit documents
 * in Mongo collections. The read methods combine an entity's field schema with the tenant's policy
 * snapshot. They report each field's effective classification and whether a caller holding given
 * features may read, insert or update it. Each write method first validates its input and returns
 * errors without writing when any are found. It then upserts the affected documents and finishes
 * through CommitAsync, which bumps the tenant's policy version, stores an audit entry with before
 * and after JSON images, and logs. ApplyEntityPolicyAsync handles a whole policy document: it
 * validates it into a plan, upserts the scope, field classifications and grants, and prunes when
 * asked. It audits the change as one entry, using exported documents as its images.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using FinMongoDbDataContext;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace MongoDbRepositories.Policy;

/// <summary>
/// The supported API for changing field security policy over Mongo's native collections.
///
/// Every mutation bumps the tenant's policy version, so other instances' caches expire within one
/// TTL.
/// </summary>
public class FieldPolicyAdmin : IFieldPolicyAdmin
{
    /// <summary>
    /// Supplies the tenant's policy snapshot that the read methods evaluate, and the version
    /// counter that every committed change bumps.
    /// </summary>
    private readonly IFieldPolicyStore _policyStore;
    /// <summary>
    /// Maps a discovered CLR entity type to its FieldSchema; ResolveSchema is the only place it is
    /// used.
    /// </summary>
    private readonly IFieldSchemaProvider _schemaProvider;
    /// <summary>
    /// Source of the entity types that ResolveSchema matches by exact, case-sensitive simple name.
    /// </summary>
    private readonly IEntityTypeDiscovery _entityTypeDiscovery;
    /// <summary>
    /// Supplies the per-tenant Mongo data context; GetCollection throws when this returns null for
    /// a tenant.
    /// </summary>
    private readonly IFinMongoDbDataContextProvider _dataContextProvider;
    /// <summary>
    /// Chooses the collection name for each document type, so rules, grants and audit entries are
    /// read from and written to collections resolved per type.
    /// </summary>
    private readonly ICollectionNameResolver _collectionNameResolver;
    /// <summary>
    /// Read on every call for the tenant and user ids; nothing about the caller is kept in this
    /// object.
    /// </summary>
    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly ILogger<FieldPolicyAdmin> _logger;

    public FieldPolicyAdmin(
        IFieldPolicyStore policyStore,
        IFieldSchemaProvider schemaProvider,
        IEntityTypeDiscovery entityTypeDiscovery,
        IFinMongoDbDataContextProvider dataContextProvider,
        ICollectionNameResolver collectionNameResolver,
        ISecurityContextProvider securityContextProvider,
        ILogger<FieldPolicyAdmin> logger)
    {
        _policyStore = policyStore;
        _schemaProvider = schemaProvider;
        _entityTypeDiscovery = entityTypeDiscovery;
        _dataContextProvider = dataContextProvider;
        _collectionNameResolver = collectionNameResolver;
        _securityContextProvider = securityContextProvider;
        _logger = logger;
    }

    /// <summary>
    /// Returns one view per schema field, in schema order, with its effective classification, where
    /// that value came from, whether the scope requires configuration, and the always-readable
    /// flag. A blank or unknown entity name escapes as the ArgumentException thrown by
    /// ResolveSchema.
    /// </summary>
    public async Task<IReadOnlyList<FieldPolicyView>> DescribeAsync(string entityName, CancellationToken cancellationToken = default)
    {
        var schema = ResolveSchema(entityName);
        // The snapshot is fetched on every call, so the view reflects whatever policy version the
        // store currently serves.
        var snapshot = await _policyStore.GetAsync(TenantId(), cancellationToken);

        return schema.Fields
            .Select(field =>
            {
                // Resolve applies the order configured, then declared, then scope default, and the
                // origin records which of these supplied the value.
                var (classification, origin) = Resolve(field, snapshot, schema.EntityName);

                return new FieldPolicyView(
                    field.FieldPath,
                    field.PropertyPath,
                    classification,
                    origin,
                    snapshot.IsConfigurationRequired(schema.EntityName, field.FieldPath),
                    field.AlwaysReadable);
            })
            .ToList();
    }

    /// <summary>
    /// Decides field by field whether a caller holding featureIds may perform the operation. All
    /// fields are judged against one snapshot, and its version is returned with the answers.
    /// Example: a field classified "X" whose scope requires configuration is checked for Update;
    /// the snapshot grants "X" for Update to features a and b, and the caller holds b and c.
    /// Covering is then [b] and access is allowed.
    /// </summary>
    public async Task<EffectivePermissionView> ExplainAsync(
        string entityName,
        FieldOperation operation,
        IReadOnlySet<string> featureIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(featureIds);

        var schema = ResolveSchema(entityName);
        var snapshot = await _policyStore.GetAsync(TenantId(), cancellationToken);
        // Sized to the field count, since exactly one explanation is added per schema field.
        var fields = new List<FieldAccessExplanation>(schema.Count);

        foreach (var field in schema.Fields)
        {
            var (classification, _) = Resolve(field, snapshot, schema.EntityName);
            var configurationRequired = snapshot.IsConfigurationRequired(schema.EntityName, field.FieldPath);

            // The always-readable shortcut applies to Read only; Insert and Update on the same
            // field still go through the checks below.
            if (field.AlwaysReadable && operation == FieldOperation.Read)
            {
                fields.Add(new FieldAccessExplanation(field.FieldPath, classification, true,
                    "Field is always readable.", Array.Empty<string>()));
                continue;
            }

            // Where the snapshot says configuration is not required, access is allowed even when
            // the field has no classification and no grant exists.
            if (!configurationRequired)
            {
                fields.Add(new FieldAccessExplanation(field.FieldPath, classification, true,
                    "Configuration is not required for this scope.", Array.Empty<string>()));
                continue;
            }

            if (classification is null)
            {
                // A field that requires configuration but has no classification is denied.
                fields.Add(new FieldAccessExplanation(field.FieldPath, null, false,
                    "Configuration is required for this scope but the field has no classification.",
                    Array.Empty<string>()));
                continue;
            }

            // Intersects the features the snapshot grants for this classification, operation and
            // entity with those the caller holds; the order of the result follows the snapshot's
            // list, and membership uses the comparer of the caller's set.
            var covering = snapshot.GetGrantedFeatures(classification, operation, schema.EntityName)
                .Where(featureIds.Contains)
                .ToList();

            // One held grant is enough; the matching feature ids are returned so the caller can
            // see which grants opened access.
            fields.Add(covering.Count > 0
                ? new FieldAccessExplanation(field.FieldPath, classification, true,
                    $"Classification '{classification}' is granted for {operation} by a held feature.", covering)
                : new FieldAccessExplanation(field.FieldPath, classification, false,
                    $"Classification '{classification}' requires a feature granting {operation}, none of which is held.",
                    Array.Empty<string>()));
        }

        // Carrying snapshot.Version ties the explanation to the exact policy state it was computed
        // from.
        return new EffectivePermissionView(schema.EntityName, operation, snapshot.Version, fields);
    }

    /// <summary>
    /// Sets a configured classification on one field. Every validation problem is collected before
    /// returning, so a bad classification and a bad entity name are reported together. Nothing is
    /// written and no version is bumped unless the list ends up empty.
    /// </summary>
    public async Task<FieldPolicyChangeResult> SetFieldClassificationAsync(
        string entityName,
        string fieldPath,
        string classification,
        CancellationToken cancellationToken = default)
    {
        var errors = new List<FieldPolicyValidationError>();

        if (!FieldClassifications.IsRegistered(classification))
        {
            errors.Add(new FieldPolicyValidationError(nameof(classification),
                $"'{classification}' is not a registered classification. Register it before using it, otherwise fields fall back to being unclassified."));
        }

        FieldSchema? schema = null;
        // ResolveSchema throws ArgumentException for a blank or unknown entity; that becomes a
        // validation error instead of escaping to the caller.
        try
        {
            schema = ResolveSchema(entityName);
        }
        catch (ArgumentException exception)
        {
            errors.Add(new FieldPolicyValidationError(nameof(entityName), exception.Message));
        }

        // The field check needs a schema, so it is skipped when the entity failed. Here the path
        // must be the BSON element path; Validate also accepts the CLR property path.
        if (schema is not null && !schema.TryGetIndex(fieldPath, out _))
        {
            errors.Add(new FieldPolicyValidationError(nameof(fieldPath),
                $"'{fieldPath}' is not a field of '{entityName}'. Field paths are BSON element paths; check the schema report."));
        }

        if (errors.Count > 0)
        {
            return new FieldPolicyChangeResult { Errors = errors };
        }

        var tenantId = TenantId();
        // The upsert returns the stored rule as it was before and after the write, and both images
        // go into the audit entry.
        var (before, after) = await UpsertClassificationAsync(tenantId, entityName, fieldPath, classification, cancellationToken);

        return await CommitAsync(tenantId, "SetFieldClassification", entityName, fieldPath, before, after,
            cancellationToken);
    }

    /// <summary>
    /// Grants a classification to a feature for one operation. A null entityName writes and matches
    /// a row whose EntityName is null, which ExportEntityPolicyAsync and PruneAsync never select
    /// because they filter on a concrete entity name.
    /// </summary>
    public async Task<FieldPolicyChangeResult> GrantClassificationToFeatureAsync(
        string classification,
        string featureId,
        FieldOperation operation,
        string? entityName = null,
        CancellationToken cancellationToken = default)
    {
        var errors = new List<FieldPolicyValidationError>();

        if (!FieldClassifications.IsRegistered(classification))
        {
            errors.Add(new FieldPolicyValidationError(nameof(classification),
                $"'{classification}' is not a registered classification."));
        }

        if (string.IsNullOrWhiteSpace(featureId))
        {
            errors.Add(new FieldPolicyValidationError(nameof(featureId), "A feature id is required."));
        }

        // Enum.IsDefined rejects integers cast to FieldOperation that name no member.
        if (!Enum.IsDefined(operation))
        {
            errors.Add(new FieldPolicyValidationError(nameof(operation), $"'{operation}' is not a valid field operation."));
        }

        if (errors.Count > 0)
        {
            return new FieldPolicyChangeResult { Errors = errors };
        }

        var tenantId = TenantId();
        // Repeating an existing grant matches the same row, so only its update stamps change and
        // no duplicate is inserted.
        var (before, after) = await UpsertGrantAsync(tenantId, classification, featureId, operation, entityName,
            cancellationToken);

        // The classification travels in the audit's field-path slot; a null entityName is shown as
        // "(global)" in the log.
        return await CommitAsync(tenantId, "GrantClassificationToFeature", entityName, classification,
            before, after, cancellationToken);
    }

    /// <summary>
    /// Turns field security on or off for an entity or for a single field.
    ///
    /// A scope may supply a configured default classification for every field that has none,
    /// which is how an entity is put under protection without annotating each property.
    /// </summary>
    public async Task<FieldPolicyChangeResult> SetScopeAsync(
        string entityName,
        string? fieldPath,
        bool? enabled,
        string? defaultClassification = null,
        CancellationToken cancellationToken = default)
    {
        // A null fieldPath addresses the entity-scope row; a non-null one addresses that field's
        // row. Null for enabled or defaultClassification is written as null, so it clears any
        // earlier value rather than leaving it alone.
        var errors = new List<FieldPolicyValidationError>();

        // A field scope without an entity name is rejected; a null fieldPath with any entity name
        // passes this check.
        if (!string.IsNullOrEmpty(fieldPath) && string.IsNullOrEmpty(entityName))
        {
            errors.Add(new FieldPolicyValidationError(nameof(fieldPath), "A field scope requires an entity name."));
        }

        // An empty default skips the registration check and is stored as given, which clears the
        // configured default.
        if (!string.IsNullOrEmpty(defaultClassification) && !FieldClassifications.IsRegistered(defaultClassification))
        {
            errors.Add(new FieldPolicyValidationError(nameof(defaultClassification),
                $"'{defaultClassification}' is not a registered classification."));
        }

        if (errors.Count > 0)
        {
            return new FieldPolicyChangeResult { Errors = errors };
        }

        var tenantId = TenantId();
        var (before, after) = await UpsertScopeAsync(tenantId, entityName, fieldPath, enabled, defaultClassification,
            cancellationToken);

        return await CommitAsync(tenantId, "SetScope", entityName, fieldPath, before, after, cancellationToken);
    }

    /// <summary>
    /// Writes Enabled and DefaultClassification on the row keyed by tenant, entity and field path,
    /// creating it when absent. UpsertClassificationAsync uses the same key and row shape, so a
    /// field's scope settings and its classification can share one document, and this update leaves
    /// Classification as it is.
    /// </summary>
    private async Task<(FieldClassification? Before, FieldClassification? After)> UpsertScopeAsync(
        string tenantId,
        string entityName,
        string? fieldPath,
        bool? enabled,
        string? defaultClassification,
        CancellationToken cancellationToken)
    {
        var collection = GetCollection<FieldClassification>(tenantId);
        var filter = RuleFilter(tenantId, entityName, fieldPath);

        // Read before the upsert and again after it, in separate queries, to produce the audit
        // images.
        var before = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        // Set values are written on every call; SetOnInsert values only when the upsert creates
        // the document, so ItemId, creation stamps and key fields stay fixed once the row exists.
        var update = Builders<FieldClassification>.Update
            .Set(rule => rule.Enabled, enabled)
            .Set(rule => rule.DefaultClassification, defaultClassification)
            .Set(rule => rule.LastUpdateDate, DateTime.UtcNow)
            .Set(rule => rule.LastUpdatedBy, UserId())
            .SetOnInsert(rule => rule.ItemId, Guid.NewGuid().ToString())
            .SetOnInsert(rule => rule.TenantId, tenantId)
            .SetOnInsert(rule => rule.EntityName, entityName)
            .SetOnInsert(rule => rule.FieldPath, fieldPath)
            .SetOnInsert(rule => rule.CreateDate, DateTime.UtcNow)
            .SetOnInsert(rule => rule.CreatedBy, UserId());

        // With IsUpsert, a match is updated; with no match, a new document is inserted from the
        // filter's equality values plus the Set and SetOnInsert values.
        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellationToken);
        var after = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        return (before, after);
    }

    /// <summary>
    /// Same key and row as UpsertScopeAsync, but only Classification and the update stamps are
    /// written, so Enabled and DefaultClassification already on the row survive.
    /// </summary>
    private async Task<(FieldClassification? Before, FieldClassification? After)> UpsertClassificationAsync(
        string tenantId,
        string entityName,
        string fieldPath,
        string classification,
        CancellationToken cancellationToken)
    {
        var collection = GetCollection<FieldClassification>(tenantId);
        var filter = RuleFilter(tenantId, entityName, fieldPath);

        var before = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        var update = Builders<FieldClassification>.Update
            .Set(rule => rule.Classification, classification)
            .Set(rule => rule.LastUpdateDate, DateTime.UtcNow)
            .Set(rule => rule.LastUpdatedBy, UserId())
            .SetOnInsert(rule => rule.ItemId, Guid.NewGuid().ToString())
            .SetOnInsert(rule => rule.TenantId, tenantId)
            .SetOnInsert(rule => rule.EntityName, entityName)
            .SetOnInsert(rule => rule.FieldPath, fieldPath)
            .SetOnInsert(rule => rule.CreateDate, DateTime.UtcNow)
            .SetOnInsert(rule => rule.CreatedBy, UserId());

        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellationToken);
        var after = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        return (before, after);
    }

    /// <summary>
    /// A grant row carries nothing beyond its keys and stamps. Every key is both in the filter and
    /// set on insert, so an update of an existing grant only refreshes LastUpdateDate and
    /// LastUpdatedBy.
    /// </summary>
    private async Task<(FieldClassificationFeature? Before, FieldClassificationFeature? After)> UpsertGrantAsync(
        string tenantId,
        string classification,
        string featureId,
        FieldOperation operation,
        string? entityName,
        CancellationToken cancellationToken)
    {
        var collection = GetCollection<FieldClassificationFeature>(tenantId);
        var filter = GrantFilter(tenantId, classification, featureId, operation, entityName);

        var before = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        var update = Builders<FieldClassificationFeature>.Update
            .Set(grant => grant.LastUpdateDate, DateTime.UtcNow)
            .Set(grant => grant.LastUpdatedBy, UserId())
            .SetOnInsert(grant => grant.ItemId, Guid.NewGuid().ToString())
            .SetOnInsert(grant => grant.TenantId, tenantId)
            .SetOnInsert(grant => grant.Classification, classification)
            .SetOnInsert(grant => grant.FeatureId, featureId)
            .SetOnInsert(grant => grant.Operation, operation)
            .SetOnInsert(grant => grant.EntityName, entityName)
            .SetOnInsert(grant => grant.CreateDate, DateTime.UtcNow)
            .SetOnInsert(grant => grant.CreatedBy, UserId());

        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellationToken);
        var after = await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);

        return (before, after);
    }

    /// <summary>
    /// The shared tail of every mutation: bump the version, audit, log and return the new version.
    /// An exception thrown by the preceding writes means this never runs, so no version is bumped
    /// for them.
    /// </summary>
    private async Task<FieldPolicyChangeResult> CommitAsync(
        string tenantId,
        string changeType,
        string? entityName,
        string? fieldPath,
        object? before,
        object? after,
        CancellationToken cancellationToken)
    {
        // The version goes up after the write, never before: a reader racing the bump must not be
        // able to cache the old state under the new version.
        var version = await _policyStore.BumpVersionAsync(tenantId, cancellationToken);

        // WriteAuditAsync catches its own failures, so the result still reports success and the
        // new version when no audit entry was stored.
        await WriteAuditAsync(tenantId, changeType, entityName, fieldPath, before, after, version, cancellationToken);

        _logger.LogInformation(
            "Field policy change {ChangeType} applied for tenant {TenantId} ({Entity}/{Field}); policy version is now {Version}.",
            changeType, tenantId, entityName ?? "(global)", fieldPath ?? "(all)", version);

        // Errors is left unset; that is what distinguishes a committed change from a validation
        // failure.
        return new FieldPolicyChangeResult { ResultingVersion = version };
    }

    /// <summary>
    /// Records the change with its before and after images.
    /// A failed audit write is logged rather than failing the change: the policy itself succeeded,
    /// and rolling it back over an audit outage would invert the risk.
    /// </summary>
    private async Task WriteAuditAsync(
        string tenantId,
        string changeType,
        string? entityName,
        string? fieldPath,
        object? before,
        object? after,
        long version,
        CancellationToken cancellationToken)
    {
        try
        {
            // ItemId is fresh for every entry, so the same change committed twice yields two
            // separate audit entries.
            var audit = new FieldSecurityAudit
            {
                ItemId = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                ChangeType = changeType,
                EntityName = entityName,
                FieldPath = fieldPath,
                BeforeJson = Serialize(before),
                AfterJson = Serialize(after),
                ResultingVersion = version,
                CreateDate = DateTime.UtcNow,
                LastUpdateDate = DateTime.UtcNow,
                CreatedBy = UserId(),
                LastUpdatedBy = UserId()
            };

            // The audit collection comes from the same tenant data context as the policy rows it
            // describes.
            await GetCollection<FieldSecurityAudit>(tenantId).InsertOneAsync(audit, cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            // The catch is for every exception type, including cancellation during the insert,
            // which is logged here instead of reaching the caller.
            _logger.LogError(exception,
                "Field policy change {ChangeType} for tenant {TenantId} was applied but its audit record could not be written.",
                changeType, tenantId);
        }
    }

    private static string? Serialize(object? value)
    {
        // Serializes with the runtime type of the image, whether a rule, a grant or a policy
        // document; null stays null instead of becoming the JSON text "null".
        return value is null ? null : JsonSerializer.Serialize(value, value.GetType());
    }

    /// <summary>
    /// The configured classification wins over the declared one; the declared one wins over the
    /// configured scope default. A miss is reported as such rather than guessed at.
    /// </summary>
    private static (string? Classification, FieldClassificationOrigin Origin) Resolve(
        FieldDescriptor field,
        FieldPolicySnapshot snapshot,
        string entityName)
    {
        // Example: a field declared "X" in code and configured "Y" resolves to ("Y",
        // Configuration). Without the configured value it resolves to ("X", Code), or Inherited
        // when the flag is set. With neither, a scope default "Z" gives ("Z", Configuration), and
        // with nothing at all it gives (null, None).
        var configured = snapshot.GetConfiguredClassification(entityName, field.FieldPath);
        if (configured is not null)
        {
            return (configured, FieldClassificationOrigin.Configuration);
        }

        if (field.DeclaredClassification is not null)
        {
            var origin = field.InheritedClassification
                ? FieldClassificationOrigin.Inherited
                : FieldClassificationOrigin.Code;
            return (field.DeclaredClassification, origin);
        }

        // The scope default is consulted last, so declaring a classification in code is enough to
        // shield a field from its entity's default.
        var scopeDefault = snapshot.GetDefaultClassification(entityName, field.FieldPath);
        return scopeDefault is null
            ? (null, FieldClassificationOrigin.None)
            : (scopeDefault, FieldClassificationOrigin.Configuration);
    }

    private FieldSchema ResolveSchema(string entityName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entityName);

        // Discover is called on every resolution, and the first type whose simple name equals
        // entityName ordinally is used; case matters, so "order" does not find "Order".
        var entityType = _entityTypeDiscovery.Discover().FirstOrDefault(type => string.Equals(type.Name, entityName, StringComparison.Ordinal));
        if (entityType is null)
        {
            throw new ArgumentException($"No discovered entity type is named '{entityName}'. Set MongoDbRepositoryOptions.EntityAssemblies when assembly scanning cannot see it.", nameof(entityName));
        }

        // The schema's EntityName, Fields and lookups used elsewhere in this class all come from
        // this provider's result.
        return _schemaProvider.For(entityType);
    }

    private IMongoCollection<T> GetCollection<T>(string tenantId)
    {
        // A tenant with no registered context fails here with InvalidOperationException before any
        // query is built.
        var dataContext = _dataContextProvider.GetTenantDataContext(tenantId)
            ?? throw new InvalidOperationException($"No Mongo data context is registered for tenant '{tenantId}'.");

        return dataContext.GetCollection<T>(_collectionNameResolver.Resolve<T>());
    }

    /// <summary>
    /// Evaluated on each call, so a single method reads the security context several times and uses
    /// whatever it returns each time.
    /// </summary>
    private string TenantId() => _securityContextProvider.GetSecurityContext().TenantId;

    private string? UserId() => _securityContextProvider.GetSecurityContext().UserId;

    /// <summary>The three operations, in the order shown and written.</summary>
    private static readonly FieldOperation[] AllOperations = [FieldOperation.Read, FieldOperation.Insert, FieldOperation.Update];

    /// <summary>
    /// Turns an entity's field security on or off, sets its field classifications and grants them
    /// to features, as one reviewed document. Validated completely against the entity's columns
    /// and the registered classifications before anything is written.
    ///
    /// Changes made outside the document survive an apply that does not prune, so an environment can be
    /// brought in line by applying it repeatedly.
    /// </summary>
    public async Task<FieldPolicyChangeResult> ApplyEntityPolicyAsync(
        EntityPolicyDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The whole document is checked before anything is read or written; with any error, the
        // method returns without writes, audit or version bump.
        var (errors, plan) = Validate(document);
        if (errors.Count > 0)
        {
            return new FieldPolicyChangeResult { Errors = errors };
        }

        var tenantId = TenantId();
        var entityName = document.EntityName;

        // The whole change is recorded as one audit entry: an operator reviews "what this apply
        // did", not three dozen rows per apply.
        var before = await ExportEntityPolicyAsync(entityName, cancellationToken).ConfigureAwait(false);

        // The entity-scope row, the one with a null field path, is written first from the
        // document's Enabled and DefaultClassification; null values in the document clear the
        // stored ones.
        await UpsertScopeAsync(tenantId, entityName, null, document.Enabled, document.DefaultClassification, cancellationToken)
            .ConfigureAwait(false);

        // plan.Fields holds resolved BSON element paths, each at most once, so two spellings of
        // one column produce a single upsert.
        foreach (var (field, classification) in plan.Fields)
        {
            await UpsertClassificationAsync(tenantId, entityName, field, classification, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var (classification, featureId, operation) in plan.Grants)
        {
            // Grants from a document are written with the document's entity name, never as
            // null-entity grants.
            await UpsertGrantAsync(tenantId, classification, featureId, operation, entityName, cancellationToken)
                .ConfigureAwait(false);
        }

        // Without Prune, stored rows the document does not mention remain, which is what makes
        // repeated applies additive.
        if (document.Prune)
            await PruneAsync(tenantId, entityName, plan, cancellationToken).ConfigureAwait(false);

        // The after image is exported once pruning is done, so the audit entry shows the final
        // stored state.
        var after = await ExportEntityPolicyAsync(entityName, cancellationToken).ConfigureAwait(false);

        // One commit per apply, so the version rises by one however many rows were written.
        return await CommitAsync(tenantId, "ApplyEntityPolicy", entityName, null, before, after, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The entity's configuration in the document form <see cref="ApplyEntityPolicyAsync"/> takes,
    /// so an environment's edits can be captured and replayed or carried to another environment.
    /// Only stored state appears: what code declares is not invented, otherwise an applied field
    /// could never go back to being declared by code.
    /// </summary>
    public async Task<EntityPolicyDocument> ExportEntityPolicyAsync(
        string entityName,
        CancellationToken cancellationToken = default)
    {
        // Validated here as well as in ResolveSchema, because export does not resolve a schema and
        // would otherwise query with a blank name.
        ArgumentException.ThrowIfNullOrWhiteSpace(entityName);

        var tenantId = TenantId();
        var rulesCollection = GetCollection<FieldClassification>(tenantId);
        var grantsCollection = GetCollection<FieldClassificationFeature>(tenantId);

        // The entity-scope row is the one whose FieldPath is null; at most one is expected, and
        // FirstOrDefault takes the first match.
        var scope = await rulesCollection.Find(RuleFilter(tenantId, entityName, null))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        var fieldRules = await rulesCollection.Find(EntityFieldRulesFilter(tenantId, entityName))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Only grants stored with this entity name are exported; null-entity grants never appear
        // in the document.
        var grants = await grantsCollection.Find(EntityGrantFilter(tenantId, entityName))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var document = new EntityPolicyDocument
        {
            EntityName = entityName,
            Enabled = scope?.Enabled,
            DefaultClassification = scope?.DefaultClassification
        };

        // Field rows holding only scope settings and no classification are left out, so a row
        // written by SetScopeAsync for a field does not show up in Fields.
        foreach (var rule in fieldRules.Where(rule => !string.IsNullOrEmpty(rule.Classification)))
        {
            document.Fields[rule.FieldPath!] = rule.Classification!;
        }

        foreach (var grant in grants)
        {
            if (string.IsNullOrEmpty(grant.Classification) || string.IsNullOrEmpty(grant.FeatureId))
                continue;

            // Grants are grouped by classification and then by operation. Example: "X" granted to
            // f1 for Read and to f2 for Update becomes Grants["X"] with Read [f1] and Update [f2].
            if (!document.Grants.TryGetValue(grant.Classification, out var featureGrant))
            {
                featureGrant = new EntityPolicyGrant();
                document.Grants[grant.Classification] = featureGrant;
            }

            var list = featureGrant.For(grant.Operation);
            // The same feature is listed once per operation even when several stored rows repeat
            // it, using an ordinal comparison.
            if (!list.Contains(grant.FeatureId, StringComparer.Ordinal))
                list.Add(grant.FeatureId);
        }

        return document;
    }

    /// <summary>
    /// Removes what the applied document does not declare: stored field classifications it no
    /// longer mentions and grants of the entity it no longer lists.
    /// </summary>
    private async Task PruneAsync(string tenantId, string entityName, ApplyPlan plan, CancellationToken cancellationToken)
    {
        // The kept set holds resolved element paths from the plan, so a document that names
        // "Amount" keeps the rule stored under the element path it resolves to.
        var declaredFields = plan.Fields.Select(field => field.FieldPath).ToHashSet(StringComparer.Ordinal);
        var rules = GetCollection<FieldClassification>(tenantId);

        // With an empty kept set, Nin excludes nothing, so a pruning apply with no Fields selects
        // every field rule of the entity.
        var orphans = await rules.Find(Builders<FieldClassification>.Filter.And(
                EntityFieldRulesFilter(tenantId, entityName),
                Builders<FieldClassification>.Filter.Nin(rule => rule.FieldPath, declaredFields)))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // A row carrying only pruned values has nothing left to say, so it goes; a row that still
        // says something keeps saying it and only the classification is cleared.
        var deleteEmpty = orphans
            .Where(rule => !rule.Enabled.HasValue && string.IsNullOrEmpty(rule.DefaultClassification))
            .Select(rule => rule.ItemId!)
            .ToList();

        // This is the exact complement of the delete list, so every orphan is either deleted or
        // cleared, never both.
        var keepButClear = orphans
            .Where(rule => rule.Enabled.HasValue || !string.IsNullOrEmpty(rule.DefaultClassification))
            .Select(rule => rule.ItemId!)
            .ToList();

        if (deleteEmpty.Count > 0)
        {
            await rules.DeleteManyAsync(Builders<FieldClassification>.Filter.In(rule => rule.ItemId, deleteEmpty),
                cancellationToken).ConfigureAwait(false);
        }

        if (keepButClear.Count > 0)
        {
            // Only Classification is nulled; Enabled, DefaultClassification, ItemId and the
            // creation stamps stay on the row.
            await rules.UpdateManyAsync(
                Builders<FieldClassification>.Filter.In(rule => rule.ItemId, keepButClear),
                Builders<FieldClassification>.Update
                    .Set(rule => rule.Classification, null)
                    .Set(rule => rule.LastUpdateDate, DateTime.UtcNow)
                    .Set(rule => rule.LastUpdatedBy, UserId()),
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // Pruning is per operation: a changed mapping leaves its old pair behind under the other
        // operation unless each operation is reconciled against its own declared pairs, and a
        // grant moved off entirely has to disappear rather than widen its audience by surviving.
        foreach (var operation in AllOperations)
        {
            // Each pair is joined into one string with a control character between the parts.
            // Example: ("X", "f1") and ("X", "f2") stay distinct keys, as long as neither part
            // contains that character.
            var keptFeatures = plan.Grants
                .Where(grant => grant.Operation == operation)
                .Select(grant => $"{grant.Classification}\u001F{grant.FeatureId}")
                .ToHashSet(StringComparer.Ordinal);

            // One query per operation, three in all, each limited to this entity's grants for that
            // operation.
            var stale = await GetCollection<FieldClassificationFeature>(tenantId)
                .Find(Builders<FieldClassificationFeature>.Filter.And(
                    EntityGrantFilter(tenantId, entityName),
                    Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.Operation, operation)))
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            // A stored grant survives only when its classification and feature pair is declared
            // for this same operation.
            var staleIds = stale
                .Where(grant => !keptFeatures.Contains($"{grant.Classification}\u001F{grant.FeatureId}"))
                .Select(grant => grant.ItemId!)
                .ToList();

            if (staleIds.Count > 0)
            {
                await GetCollection<FieldClassificationFeature>(tenantId).DeleteManyAsync(
                    Builders<FieldClassificationFeature>.Filter.In(grant => grant.ItemId, staleIds), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Checks the whole document before anything is written and returns the resolved plan, so a
    /// document naming a column twice another way cannot end up with its first entry applied and
    /// only the second reported.
    /// </summary>
    internal (List<FieldPolicyValidationError> Errors, ApplyPlan Plan) Validate(EntityPolicyDocument document)
    {
        // Errors and plan are built together in one pass, so every entry that reaches the plan has
        // already passed the checks before it.
        var errors = new List<FieldPolicyValidationError>();
        var fields = new List<(string FieldPath, string Classification)>();
        var grants = new List<(string Classification, string FeatureId, FieldOperation Operation)>();
        // Tracks classification, feature and operation triples already added, so each grant
        // appears once in the plan.
        var grantKeys = new HashSet<(string, string, FieldOperation)>();

        FieldSchema? schema = null;
        try
        {
            // An unknown entity becomes an error, but the checks that do not need a schema still
            // run and add their own errors.
            schema = ResolveSchema(document.EntityName);
        }
        catch (ArgumentException exception)
        {
            errors.Add(new FieldPolicyValidationError(nameof(document.EntityName), exception.Message));
        }

        if (!string.IsNullOrEmpty(document.DefaultClassification)
            && !FieldClassifications.IsRegistered(document.DefaultClassification))
        {
            errors.Add(new FieldPolicyValidationError(nameof(document.DefaultClassification),
                $"'{document.DefaultClassification}' is not a registered classification."));
        }

        // Resolved against the entity's CLR property path as well as its BSON element path, so the
        // same document reads the same way whether it names "amount" or "Amount". Keyed by the
        // resolved path so two renderings of one column cannot both apply.
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);

        // A null Fields dictionary is treated as empty, so the plan gets no field entries.
        foreach (var (rawFieldPath, classification) in document.Fields ?? new Dictionary<string, string>())
        {
            var location = $"Fields[{rawFieldPath}]";

            if (string.IsNullOrWhiteSpace(rawFieldPath))
            {
                errors.Add(new FieldPolicyValidationError(location, "A field path is required."));
                continue;
            }

            // A bad classification does not stop path resolution, so one entry can report both an
            // unknown classification and an unknown field.
            if (!FieldClassifications.IsRegistered(classification))
            {
                errors.Add(new FieldPolicyValidationError(location,
                    $"'{classification}' is not a registered classification."));
            }

            // Without a schema no path can be resolved, so entries beyond the classification check
            // are skipped; the entity error already blocks the apply.
            if (schema is null)
                continue;

            var fieldPath = ResolveFieldPath(schema, rawFieldPath);
            if (fieldPath is null)
            {
                errors.Add(new FieldPolicyValidationError(location,
                    $"'{rawFieldPath}' is not a field of '{document.EntityName}'. Give either the BSON element path or the CLR property path; DescribeAsync lists both."));
                continue;
            }

            // Example: {"amount": "X", "Amount": "X"} both resolve to "amount", and the second
            // entry is skipped silently. With "Y" as the second value, it is an error that names
            // the earlier classification.
            if (resolved.TryGetValue(fieldPath, out var earlier))
            {
                if (!string.Equals(earlier, classification, StringComparison.Ordinal))
                {
                    errors.Add(new FieldPolicyValidationError(location,
                        $"'{rawFieldPath}' resolves to '{fieldPath}', which another entry in this document classifies as '{earlier}'."));
                }
                continue;
            }

            resolved[fieldPath] = classification;
            fields.Add((fieldPath, classification));
        }

        // A null Grants dictionary is treated as empty.
        foreach (var (classification, featureGrant) in document.Grants ?? new Dictionary<string, EntityPolicyGrant>())
        {
            var location = $"Grants[{classification}]";

            if (!FieldClassifications.IsRegistered(classification))
            {
                errors.Add(new FieldPolicyValidationError(location,
                    $"'{classification}' is not a registered classification."));
            }

            // A null grant object is an error on its own, and its operations are not examined.
            if (featureGrant is null)
            {
                errors.Add(new FieldPolicyValidationError(location, "A grant is required."));
                continue;
            }

            // Operations are walked in AllOperations order, which fixes the order of grants in the
            // plan and of their upserts.
            foreach (var operation in AllOperations)
            {
                // A null list for an operation counts as no features for it.
                foreach (var featureId in featureGrant.For(operation) ?? [])
                {
                    if (string.IsNullOrWhiteSpace(featureId))
                    {
                        errors.Add(new FieldPolicyValidationError($"{location}.{operation}",
                            "A feature id is required."));
                        continue;
                    }

                    // Duplicates are quietly skipped rather than reported: a feature repeated in
                    // the list does not make the grant differ from what was written.
                    if (grantKeys.Add((classification, featureId, operation)))
                        grants.Add((classification, featureId, operation));
                }
            }
        }

        // The plan is returned even when errors exist; ApplyEntityPolicyAsync discards it in that
        // case.
        return (errors, new ApplyPlan(fields, grants));
    }

    /// <summary>
    /// Resolves a configuration key to the column's BSON element path. Tried in order: the element
    /// path itself, then the CLR property path. A key that matches neither resolves to null.
    /// </summary>
    private static string? ResolveFieldPath(FieldSchema schema, string key)
    {
        // The element path is tried first, so a key that is one field's element path and another
        // field's property path resolves to the first field.
        if (schema.TryGetIndex(key, out var index))
            return schema[index].FieldPath;

        if (!schema.TryGetIndexByPropertyPath(key, out index))
            return null;

        return schema[index].FieldPath;
    }

    private static FilterDefinition<FieldClassification> RuleFilter(string tenantId, string entityName, string? fieldPath)
    {
        // A null fieldPath uses Mongo's equality with null, which matches both a null and a
        // missing FieldPath, so it finds the entity-scope row.
        return Builders<FieldClassification>.Filter.And(
            Builders<FieldClassification>.Filter.Eq(rule => rule.TenantId, tenantId),
            Builders<FieldClassification>.Filter.Eq(rule => rule.EntityName, entityName),
            Builders<FieldClassification>.Filter.Eq(rule => rule.FieldPath, fieldPath));
    }

    /// <summary>Field rules only, never the entity-scope row, which has no per-field meaning.</summary>
    private static FilterDefinition<FieldClassification> EntityFieldRulesFilter(string tenantId, string entityName)
    {
        // Mongo's not-equal null excludes rows where FieldPath is null or missing, leaving only
        // per-field rules.
        return Builders<FieldClassification>.Filter.And(
            Builders<FieldClassification>.Filter.Eq(rule => rule.TenantId, tenantId),
            Builders<FieldClassification>.Filter.Eq(rule => rule.EntityName, entityName),
            Builders<FieldClassification>.Filter.Ne(rule => rule.FieldPath, null));
    }

    private static FilterDefinition<FieldClassificationFeature> GrantFilter(
        string tenantId, string classification, string featureId, FieldOperation operation, string? entityName)
    {
        // Every identifying key, entity name included, takes part, so the same feature granted
        // globally and for one entity is stored as two rows.
        return Builders<FieldClassificationFeature>.Filter.And(
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.TenantId, tenantId),
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.Classification, classification),
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.FeatureId, featureId),
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.Operation, operation),
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.EntityName, entityName));
    }

    private static FilterDefinition<FieldClassificationFeature> EntityGrantFilter(string tenantId, string entityName)
    {
        // Selects every classification, feature and operation of the entity; rows stored with a
        // null entity name are not matched.
        return Builders<FieldClassificationFeature>.Filter.And(
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.TenantId, tenantId),
            Builders<FieldClassificationFeature>.Filter.Eq(grant => grant.EntityName, entityName));
    }

    /// <summary>
    /// What a validated document turns into, in write order.
    /// </summary>
    internal sealed record ApplyPlan(
        IReadOnlyList<(string FieldPath, string Classification)> Fields,
        IReadOnlyList<(string Classification, string FeatureId, FieldOperation Operation)> Grants);
}
