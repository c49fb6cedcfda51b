using System.Linq.Expressions;
using FinMongoDbDataContext;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDbRepositories.Fields;
using MongoDbRepositories.Naming;
using MongoDbRepositories.Policy;
using MongoDbRepositories.Security;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories;

public partial class MongoDbRepository : IMongoDbRepository
{
    private readonly IFinMongoDbDataContextProvider _dataContextProvider;
    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly ICollectionNameResolver _collectionNameResolver;
    private readonly IEntityPermissionFilter _permissionFilter;
    private readonly IEntityStamper _entityStamper;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<MongoDbRepository> _logger;
    private readonly IFieldMaskResolver? _fieldMaskResolver;
    private readonly IFieldSecurityShadowReporter? _shadowReporter;
    private readonly IFieldWriteGuard? _fieldWriteGuard;
    private readonly IFieldProjectionBuilder? _fieldProjectionBuilder;
    private readonly IFieldSchemaProvider? _fieldSchemaProvider;
    private readonly ICreatePermissionGuard? _createPermissionGuard;

    private static readonly string[] PermissionFieldNames =
        Enum.GetValues<EntityPermission>()
            .SelectMany(permission => new[] { EntityPermissionFields.Roles(permission), EntityPermissionFields.Ids(permission) })
            .ToArray();

    /// <summary>
    /// The fields the repository owns. They are excluded from <see cref="BuildUpdateFromEntity{T}"/>, so
    /// <c>UpdateOneAsync(filter, entity)</c> never rewrites identity, audit fields or permission arrays
    /// from the entity the caller passes in.
    /// </summary>
    private static readonly HashSet<string> NotWritableFromEntity = new(StringComparer.Ordinal)
    {
        nameof(EntityBase.ItemId),
        nameof(EntityBase.TenantId),
        nameof(EntityBase.CreateDate),
        nameof(EntityBase.CreatedBy),
        nameof(EntityBase.LastUpdateDate),
        nameof(EntityBase.LastUpdatedBy),
        "RolesAllowedToRead",
        "RolesAllowedToWrite",
        "RolesAllowedToUpdate",
        "RolesAllowedToDelete",
        "IdsAllowedToRead",
        "IdsAllowedToWrite",
        "IdsAllowedToUpdate",
        "IdsAllowedToDelete"
    };

    // Pipeline stages that write a whole collection.
    private static readonly string[] ForbiddenPipelineStages = { "$out", "$merge" };

    // -------------------------------------------------------------------
    // Raw BSON
    // -------------------------------------------------------------------
    //
    // Every method in this section reads the caller's collection, resolved
    // from the tenant data context at call time. When the collection maps to
    // an entity type, the row filter, the soft-delete filter and the field
    // mask apply as they do for the typed reads.

    /// <summary>
    /// Queries the collection with a raw BSON filter and returns the results as BSON documents.
    /// </summary>
    public async Task<List<BsonDocument>> FindBsonAsync(
        string collectionName,
        FilterDefinition<BsonDocument> filterDefinition,
        BsonDocument? projection = null,
        SortDefinition<BsonDocument>? sort = null,
        int? skip = null,
        int? limit = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's sort, skip and limit are added after the secured filter and the masked
        // projection are in place.
        var query = BuildBsonQuery(collectionName, filterDefinition, projection, applyRowLevelSecurity);
        if (sort is not null) query = query.Sort(sort);
        if (skip.HasValue) query = query.Skip(skip.Value);
        if (limit.HasValue) query = query.Limit(limit.Value);

        return await query.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries the collection with a raw BSON filter and returns the first result, or <c>null</c>.
    /// </summary>
    public async Task<BsonDocument?> FindOneBsonAsync(
        string collectionName,
        FilterDefinition<BsonDocument> filterDefinition,
        BsonDocument? projection = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var query = BuildBsonQuery(collectionName, filterDefinition, projection, applyRowLevelSecurity);
        return await query.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries the collection page-by-page with a raw BSON filter. Returns the page results and the
    /// total matching count (so the caller can show a total page count).
    /// </summary>
    public async Task<(List<BsonDocument> Items, long Total)> FindBsonPagedAsync(
        string collectionName,
        FilterDefinition<BsonDocument> filterDefinition,
        BsonDocument? projection,
        SortDefinition<BsonDocument>? sort,
        int page,
        int pageSize,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);

        // Entity + secured filter + collection are resolved ONCE and shared by both the count and the
        // page query.
        var entityType = ResolveBsonEntityType(collectionName);
        var filter = SecureBsonFilter(filterDefinition, entityType, applyRowLevelSecurity);
        var collection = GetBsonCollection(collectionName);
        // The count runs before the page query, so a write made between the two calls can make
        // TotalCount differ from what the pages hold.
        var totalCount = await collection.CountDocumentsAsync(filter, cancellationToken: cancellationToken).ConfigureAwait(false);

        var query = collection.Find(filter);
        if (sort is not null) query = query.Sort(sort);
        var maskedProjection = MaskBsonProjection(entityType, projection);
        if (maskedProjection is not null) query = query.Project(maskedProjection);
        // Page numbers start at 1, so page 3 with pageSize 20 skips 40 documents and returns
        // documents 41 to 60. TotalCount is counted with the same filter, so it matches the pages.
        var results = await query.Skip((page - 1) * pageSize).Limit(pageSize).ToListAsync(cancellationToken).ConfigureAwait(false);

        return (results, totalCount);
    }

    /// <summary>
    /// Runs an aggregation pipeline and returns the resulting BSON documents.
    ///
    /// The filter is prepended as a leading <c>$match</c>, so only documents passing the tenant and
    /// security conditions of an entity-backed collection enter the pipeline. The caller's own stages
    /// run AFTER that pre-filter and therefore see only those documents.
    /// </summary>
    public async Task<List<BsonDocument>> AggregateBsonAsync(
        string collectionName,
        IEnumerable<BsonDocument> pipeline,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pipeline);

        // The pipeline is materialised once. It is scanned for forbidden stages and then has
        // stages inserted, and both must work on the same list the driver receives.
        var stages = pipeline.ToList();

        // These stages write a whole collection, so neither the leading $match nor the field mask
        // applies to what they write.
        foreach (var stage in stages)
        {
            foreach (var forbidden in ForbiddenPipelineStages)
            {
                // Only the top-level operator name of each stage is checked. A stage is refused if
                // it is keyed by $out or $merge.
                if (stage.Contains(forbidden))
                {
                    throw new InvalidOperationException(
                        $"An aggregation containing {forbidden} is refused: it writes a whole collection, which neither the row filter nor the field mask can police.");
                }
            }
        }

        var entityType = ResolveBsonEntityType(collectionName);
        var collection = GetBsonCollection(collectionName);

        // The secured filter is rendered to a plain BsonDocument using the collection's own
        // serializer and registry, so it can be placed as a raw $match stage in the pipeline.
        var rendered = SecureBsonFilter(
                Builders<BsonDocument>.Filter.Empty, entityType, applyRowLevelSecurity)
            .Render(new RenderArgs<BsonDocument>(collection.DocumentSerializer, collection.Settings.SerializerRegistry));

        // The caller's own $project, if any, comes later and may re-include a denied field.
        stages.Insert(0, new BsonDocument("$match", rendered));
        // A null caller projection is passed here, so only the mask's own projection is used, or
        // none at all.
        var maskedProjection = MaskBsonProjection(entityType, null);
        // The mask's $project goes in at index 1, right after the leading $match and before every
        // stage the caller supplied. The caller's first stage therefore already sees masked
        // documents.
        if (maskedProjection is not null) stages.Insert(1, new BsonDocument("$project", maskedProjection));

        return await collection.Aggregate(
                PipelineDefinition<BsonDocument, BsonDocument>.Create(stages),
                cancellationToken: cancellationToken)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the filtered <see cref="IFindFluent{TDocument, TProjection}"/> behind the raw-BSON
    /// query methods. The caller's sort, skip and limit are applied by the caller AFTER this returns, so
    /// they compose on top of the field mask.
    /// </summary>
    private IFindFluent<BsonDocument, BsonDocument> BuildBsonQuery(
        string collectionName, FilterDefinition<BsonDocument> filterDefinition,
        BsonDocument? projection, bool? applyRowLevelSecurity)
    {
        var entityType = ResolveBsonEntityType(collectionName);
        var filter = SecureBsonFilter(filterDefinition, entityType, applyRowLevelSecurity);

        var query = GetBsonCollection(collectionName).Find(filter);
        var maskedProjection = MaskBsonProjection(entityType, projection);
        return maskedProjection is not null ? query.Project(maskedProjection) : query;
    }

    /// <summary>
    /// Maps a raw collection name to its entity type so tenant, permission and soft-delete filters apply.
    /// When the resolver knows nothing about the collection it returns <c>null</c>; a raw-BSON query
    /// then runs UNFILTERED, unless field security is enforcing, in which case it is refused.
    /// </summary>
    private Type? ResolveBsonEntityType(string collectionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionName);

        var entityType = _collectionNameResolver.ResolveEntityType(collectionName);
        // A mapped collection returns here. Only unmapped collections reach the refuse-or-warn
        // branch.
        if (entityType is not null) return entityType;

        // An unmatched collection means neither the filter nor the mask can be applied, so it is
        // refused rather than read unrestricted while enforcing.
        if (IsEnforcing())
        {
            throw new InvalidOperationException(
                $"'{collectionName}' does not map to any discovered entity type, so neither the field mask nor the row filter can be applied to it, and field security is enforcing. Set {nameof(MongoDbRepositoryOptions)}.{nameof(MongoDbRepositoryOptions.EntityAssemblies)} so the type is discovered, or read it through {nameof(GetUnrestrictedCollection)} with a reason.");
        }

        // Outside Enforce mode an unmapped collection is read unrestricted, and each such read
        // logs a warning.
        _logger.LogWarning(
            "A BSON read of '{Collection}' could not be matched to an entity type, so no row filter and no field mask were applied.", collectionName);
        return null;
    }

    /// <summary>
    /// The row filter for a BSON read. <c>null</c> <paramref name="entityType"/> means the collection
    /// could not be matched to an entity, and the caller's filter is used unchanged.
    /// </summary>
    private FilterDefinition<BsonDocument> SecureBsonFilter(
        FilterDefinition<BsonDocument> filterDefinition, Type? entityType, bool? applyRowLevelSecurity)
    {
        // A null filter becomes the empty filter, so the security conditions still have a filter
        // to be ANDed onto.
        var filter = filterDefinition ?? Builders<BsonDocument>.Filter.Empty;
        // A collection with no entity type gets neither the permission filter nor the soft-delete
        // condition.
        if (entityType is null) return filter;

        if (applyRowLevelSecurity ?? _options.ApplyRowLevelSecurityByDefault)
        {
            filter = _permissionFilter.Apply(filter, EntityPermission.Read, entityType);
        }

        if (_options.ExcludeSoftDeletedByDefault)
        {
            // Ne(true) also matches documents that have no IsMarkedToDelete field, so those still
            // appear.
            filter = Builders<BsonDocument>.Filter.And(filter,
                Builders<BsonDocument>.Filter.Ne("IsMarkedToDelete", true));
        }
        return filter;
    }

    /// <summary>
    /// The caller's projection combined with the field mask's projection.
    /// Returns the caller's projection unchanged when the mask does not apply, so the cursor returns
    /// whole documents when neither restricts the fields.
    /// </summary>
    private BsonDocument? MaskBsonProjection(Type? entityType, BsonDocument? callerProjection)
    {
        if (entityType is null || _fieldMaskResolver is null || !_options.EnableFieldLevelSecurity)
        {
            return callerProjection;
        }

        // The mask is resolved by blocking on the async resolver, because this helper and its
        // callers build queries synchronously.
        var mask = _fieldMaskResolver.ResolveAsync(entityType, FieldOperation.Read).AsTask().GetAwaiter().GetResult();
        // Outside Enforce mode the caller's projection is returned as given, even though the mask
        // was resolved.
        if (_options.FieldSecurityMode != FieldSecurityMode.Enforce)
        {
            return callerProjection;
        }
        var masked = _fieldProjectionBuilder?.BuildReadProjection(entityType, mask);
        // A builder that produces no projection leaves the caller's projection in charge.
        if (masked is null) return callerProjection;
        // With no caller projection, the mask's projection is used alone.
        if (callerProjection is null) return masked;

        // An exclusion-shaped mask, all zeros, is added to the caller's projection; an inclusion
        // that allows _id alone is not one.
        if (masked.Elements.All(e => e.Value == 0))
        {
            // The server refuses to mix inclusions and exclusions, so an inclusion-shaped caller
            // projection instead loses each name the mask excludes, its parents and its children.
            if (FieldProjectionBuilder.IsInclusion(callerProjection))
            {
                var excluded = masked.Names.Where(name => name != "_id").ToHashSet(StringComparer.Ordinal);
                var kept = new BsonDocument(callerProjection.Elements
                    .Where(e => e.Name == "_id" || !FieldProjectionBuilder.TouchesDenied(e.Name, excluded)));
                return kept.Names.All(name => name == "_id") ? new BsonDocument("_id", 1) : kept;
            }

            // An exclusion-shaped caller projection is copied rather than changed, and the mask's
            // exclusions are added to it.
            var union = new BsonDocument(callerProjection);
            foreach (var element in masked.Elements) union[element.Name] = element.Value;
            return union;
        }

        // An exclusion-shaped caller projection narrows an inclusion-shaped mask instead: the
        // mask's names that touch a name the caller excludes leave, and a caller's _id: 0 stays.
        if (!FieldProjectionBuilder.IsInclusion(callerProjection))
        {
            var excludedByCaller = callerProjection.Names.Where(name => name != "_id").ToHashSet(StringComparer.Ordinal);
            var narrowed = new BsonDocument(masked.Elements
                .Where(e => e.Name == "_id" || !FieldProjectionBuilder.TouchesDenied(e.Name, excludedByCaller)));
            if (callerProjection.Contains("_id")) narrowed["_id"] = callerProjection["_id"];
            return narrowed.Names.All(name => name == "_id") ? new BsonDocument("_id", 1) : narrowed;
        }

        // An inclusion-shaped mask keeps only the caller's fields that the mask includes.
        var intersection = new BsonDocument();
        foreach (var element in callerProjection.Elements)
        {
            // _id is never subject to the mask: the repository cannot read an entity without it.
            if (masked.Contains(element.Name) || element.Name == "_id")
            {
                intersection[element.Name] = element.Value;
            }
        }
        // If none of the caller's fields survive, the mask's projection is returned instead of an
        // empty document. An empty projection would return whole documents. For example, a caller
        // projection of {Salary:1} and a mask of {Name:1} give {Name:1}.
        return intersection.ElementCount == 0 ? masked : intersection;
    }

    private IMongoCollection<BsonDocument> GetBsonCollection(string collectionName)
    {
        var context = _securityContextProvider.GetSecurityContext();
        // The collection is always taken from the data context of the current security context's
        // tenant. A tenant with no registered context throws instead of falling back to a shared
        // database.
        var tenantContext = _dataContextProvider.GetTenantDataContext(context.TenantId)
                            ?? throw new InvalidOperationException($"No Mongo data context is registered for tenant '{context.TenantId}'.");
        return tenantContext.GetCollection<BsonDocument>(collectionName);
    }

    /// <summary>
    /// Writes in bulk with the same guarantees as the single-document writes, applied to every model:
    /// inserts run the type-level create check, the field guard and stamping; updates, replacements and
    /// deletes are rewritten so their FILTER carries the caller's update/delete permission conditions.
    ///
    /// An empty <paramref name="models"/> returns an acknowledged zero-count outcome without calling the driver.
    /// </summary>
    public async Task<BulkWriteOutcome> BulkWriteAsync<T>(
        IEnumerable<WriteModel<T>> models,
        bool ordered = true,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(models);

        var materialised = models.ToList();
        // An empty batch returns before any check or driver call, so the driver is never handed an
        // empty list of requests.
        if (materialised.Count == 0)
        {
            return new BulkWriteOutcome { IsAcknowledged = true };
        }

        var secured = new List<WriteModel<T>>(materialised.Count);

        // One type-level check for the whole batch: every distinct inserted document type is checked
        // before the first write is sent, so a forbidden type refuses the call instead of landing its
        // prefix already inserted.
        var insertedTypes = materialised
            .OfType<InsertOneModel<T>>()
            .Select(i => i.Document.GetType())
            .Distinct()
            .ToArray();
        // Create checks run before any model is guarded or stamped. A refused type therefore
        // leaves every document in the batch unstamped as well as unsent.
        await EnsureCanCreateAsync(insertedTypes, cancellationToken).ConfigureAwait(false);

        foreach (var model in materialised)
        {
            // Models are secured one at a time in their original order, so an ordered bulk write
            // keeps the caller's sequence.
            secured.Add(await SecureModelAsync(model, applyRowLevelSecurity, cancellationToken).ConfigureAwait(false));
        }

        var result = await GetCollectionCore<T>()
            .BulkWriteAsync(secured, new BulkWriteOptions { IsOrdered = ordered }, cancellationToken)
            .ConfigureAwait(false);

        // An unacknowledged write reports no counts, so only the flag is returned.
        if (!result.IsAcknowledged)
        {
            return new BulkWriteOutcome { IsAcknowledged = false };
        }

        // This is the number of models that touched at least one document. For example, 10 models
        // with 3 inserted, 4 matched and 2 deleted leave 1 unmatched. A single update-many model
        // can match several documents, so the difference can go below zero, and Math.Max clamps it
        // to 0.
        var matched = result.InsertedCount + result.MatchedCount + result.DeletedCount;
        return new BulkWriteOutcome
        {
            IsAcknowledged = true,
            InsertedCount = result.InsertedCount,
            MatchedCount = result.MatchedCount,
            ModifiedCount = result.ModifiedCount,
            DeletedCount = result.DeletedCount,
            UnmatchedModels = Math.Max(0L, materialised.Count - matched)
        };
    }

    /// <summary>
    /// Accepts only the insert, update, replace and delete models, whose <c>Filter</c> and <c>Update</c>
    /// can be secured; any other model is refused rather than left ungated.
    /// </summary>
    private async ValueTask<WriteModel<T>> SecureModelAsync<T>(
        WriteModel<T> model, bool? applyRowLevelSecurity, CancellationToken cancellationToken)
    {
        switch (model)
        {
            case InsertOneModel<T> insert:
                // The same guard the single-document write applies.
                await GuardInsertAsync(insert.Document, cancellationToken).ConfigureAwait(false);
                // Stamping runs after the guard, so the guard sees the document as the caller
                // built it.
                if (insert.Document is EntityBase entity)
                {
                    await _entityStamper.StampForInsertAsync(entity, cancellationToken).ConfigureAwait(false);
                }
                return insert;

            case UpdateOneModel<T> updateOne:
                // The upsert check runs before the model is rebuilt, so a refused upsert throws
                // before the driver is called.
                RefuseUpsertInBulk(updateOne.IsUpsert);
                // The permission-array refusal and the field guard run as for a single update, and
                // the update the guard returns is the one sent.
                RefusePermissionWrites(updateOne.Update);
                var guardedOne = await GuardUpdateAsync(updateOne.Update, cancellationToken).ConfigureAwait(false);
                // The model is rebuilt rather than changed, because a model's filter cannot be
                // replaced in place. ArrayFilters, Collation and Hint are copied over by hand. A
                // new model property would need to be copied here too, or it would be dropped.
                return new UpdateOneModel<T>(
                    ApplySecurity(updateOne.Filter, EntityPermission.Update, applyRowLevelSecurity),
                    StampUpdate(guardedOne))
                {
                    ArrayFilters = updateOne.ArrayFilters,
                    Collation = updateOne.Collation,
                    Hint = updateOne.Hint
                };

            case UpdateManyModel<T> updateMany:
                RefuseUpsertInBulk(updateMany.IsUpsert);
                RefusePermissionWrites(updateMany.Update);
                var guardedMany = await GuardUpdateAsync(updateMany.Update, cancellationToken).ConfigureAwait(false);
                return new UpdateManyModel<T>(
                    ApplySecurity(updateMany.Filter, EntityPermission.Update, applyRowLevelSecurity),
                    StampUpdate(guardedMany))
                {
                    ArrayFilters = updateMany.ArrayFilters,
                    Collation = updateMany.Collation,
                    Hint = updateMany.Hint
                };

            case ReplaceOneModel<T> replace:
                // A replacement is an update in everything but syntax, so it needs the same filter
                // condition, and its document is checked and stamped as an update of every field.
                RefuseUpsertInBulk(replace.IsUpsert);
                // The whole document meets the permission-array refusal as one $set, and the field
                // guard for every field of the schema, since one left empty is erased.
                RefusePermissionWrites(new BsonDocumentUpdateDefinition<T>(new BsonDocument("$set", replace.Replacement.ToBsonDocument())));
                await GuardReplacementAsync<T>(cancellationToken).ConfigureAwait(false);
                // The update audit fields are set on the document, as StampUpdate adds them to an
                // update model.
                if (_options.StampAuditFieldsOnUpdate && replace.Replacement is EntityBase replaced)
                {
                    replaced.LastUpdateDate = DateTime.UtcNow;
                    replaced.LastUpdatedBy = _securityContextProvider.GetSecurityContext().UserId;
                }
                return new ReplaceOneModel<T>(
                    ApplySecurity(replace.Filter, EntityPermission.Update, applyRowLevelSecurity),
                    replace.Replacement)
                {
                    Collation = replace.Collation,
                    Hint = replace.Hint
                };

            case DeleteOneModel<T> deleteOne:
                // Delete models use the Delete permission, and updates and replacements use
                // Update.
                return new DeleteOneModel<T>(
                    ApplySecurity(deleteOne.Filter, EntityPermission.Delete, applyRowLevelSecurity))
                {
                    Collation = deleteOne.Collation,
                    Hint = deleteOne.Hint
                };

            case DeleteManyModel<T> deleteMany:
                return new DeleteManyModel<T>(
                    ApplySecurity(deleteMany.Filter, EntityPermission.Delete, applyRowLevelSecurity))
                {
                    Collation = deleteMany.Collation,
                    Hint = deleteMany.Hint
                };

            default:
                // Nothing unidentifiable runs ungated: a model the repository cannot secure is refused.
                throw new InvalidOperationException(
                    $"A bulk write model of type '{model.GetType().Name}' is not recognised, so it cannot be secured and will not be sent. Use the insert, update, replace or delete models.");
        }
    }

    // An upsert is refused in bulk because the document it inserts is built from the update definition,
    // so neither the type-level create check nor insert stamping applies to it.
    private static void RefuseUpsertInBulk(bool isUpsert)
    {
        // Models that are not upserts pass through unchanged.
        if (!isUpsert) return;

        throw new InvalidOperationException(
            "An upsert inside a bulk write is refused: the driver builds the inserted document from the update definition, so it runs neither the type-level create check nor insert stamping. Call UpsertAsync, which takes the whole entity and can do both.");
    }

    // Audit maintenance for a bulk update that will reach an EntityBase collection.
    private UpdateDefinition<T> StampUpdate<T>(UpdateDefinition<T> update)
    {
        // Audit fields are appended only for permissioned entity types, so a plain document type
        // is never given audit fields it lacks.
        if (!EntityPermissionFilter.IsPermissionedEntity(typeof(T)) || !_options.StampAuditFieldsOnUpdate)
        {
            return update;
        }
        return _entityStamper.AppendAuditFields(update);
    }

    public MongoDbRepository(
        IFinMongoDbDataContextProvider dataContextProvider,
        ISecurityContextProvider securityContextProvider,
        ICollectionNameResolver collectionNameResolver,
        IEntityPermissionFilter permissionFilter,
        IEntityStamper entityStamper,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<MongoDbRepository> logger)
        : this(dataContextProvider, securityContextProvider, collectionNameResolver, permissionFilter,
            entityStamper, options, logger, null, null, null, null, null, null)
    {
    }

    public MongoDbRepository(
        IFinMongoDbDataContextProvider dataContextProvider,
        ISecurityContextProvider securityContextProvider,
        ICollectionNameResolver collectionNameResolver,
        IEntityPermissionFilter permissionFilter,
        IEntityStamper entityStamper,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<MongoDbRepository> logger,
        IFieldMaskResolver? fieldMaskResolver,
        IFieldSecurityShadowReporter? shadowReporter,
        IFieldWriteGuard? fieldWriteGuard,
        IFieldProjectionBuilder? fieldProjectionBuilder = null,
        IFieldSchemaProvider? fieldSchemaProvider = null,
        ICreatePermissionGuard? createPermissionGuard = null)
    {
        _dataContextProvider = dataContextProvider;
        _securityContextProvider = securityContextProvider;
        _collectionNameResolver = collectionNameResolver;
        _permissionFilter = permissionFilter;
        _entityStamper = entityStamper;
        _options = options.Value;
        _logger = logger;
        _fieldMaskResolver = fieldMaskResolver;
        _shadowReporter = shadowReporter;
        _fieldWriteGuard = fieldWriteGuard;
        _fieldProjectionBuilder = fieldProjectionBuilder;
        _fieldSchemaProvider = fieldSchemaProvider;
        _createPermissionGuard = createPermissionGuard;

        // This construction-time check stops a repository from silently skipping create checks
        // because its guard was never registered. A CreatePermission of Off is the only setting
        // that allows a null guard.
        if (_createPermissionGuard is null && _options.CreatePermission != CreatePermissionMode.Off)
        {
            throw new InvalidOperationException(
                $"{nameof(MongoDbRepositoryOptions.CreatePermission)} is {_options.CreatePermission}, but no {nameof(ICreatePermissionGuard)} was supplied, so the " +
                "type-level create check would never run. Register the repository through AddMongoDbRepositoryServices, or pass an ICreatePermissionGuard to this constructor, or set CreatePermission to CreatePermissionMode.Off.");
        }
    }

    // -------------------------------------------------------------------
    // Create
    // -------------------------------------------------------------------

    /// <summary>
    /// Inserts one entity. The type-level create check and the field guard run first, and an
    /// <see cref="EntityBase"/> is stamped for insert.
    /// </summary>
    public async Task InsertOneAsync<T>(T data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);

        // The order is create check, then field guard, then stamping, then insert. Each can throw
        // before anything is written.
        await EnsureCanCreateAsync([data.GetType()], cancellationToken);
        await GuardInsertAsync(data, cancellationToken);

        if (data is EntityBase entity)
        {
            await _entityStamper.StampForInsertAsync(entity, cancellationToken);
        }

        await GetCollectionCore<T>().InsertOneAsync(data, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Synchronous counterpart of <see cref="InsertOneAsync"/>, with exactly the same guarantees: the create gate, the
    /// field guard, and - for an <see cref="EntityBase"/> - insert stamping. It stays synchronous by
    /// blocking on those checks; it never takes a shortcut that skips them.
    /// </summary>
    public void InsertOne<T>(T data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // EnsureCanCreate blocks only when the guard's check did not finish synchronously.
        EnsureCanCreate([data.GetType()]);
        GuardInsert(data);

        if (data is EntityBase entity)
        {
            _entityStamper.StampForInsert(entity);
        }

        GetCollectionCore<T>().InsertOne(data);
    }

    /// <summary>
    /// Inserts multiple entities.
    ///
    /// Every entity is checked BEFORE anything is inserted: all types go through the create gate in one
    /// batch (any one refusal refuses the call with nothing inserted), then each is guarded and stamped,
    /// and only then is the driver called. A permission or field failure therefore cannot leave a prefix
    /// of the list behind.
    ///
    /// Null entities are refused. An empty enumerable returns immediately.
    /// </summary>
    public async Task InsertManyAsync<T>(IEnumerable<T> data, CancellationToken cancellationToken = default)
    {
        // Materialize refuses null items before any check, so a null partway through the list
        // throws before anything is stamped.
        var entities = Materialize(data);
        if (entities.Count == 0) return;

        // Each distinct runtime type is checked once, not once per entity. For example, 100
        // entities of 2 subclasses make 2 checks.
        await EnsureCanCreateAsync(DistinctRuntimeTypes(entities), cancellationToken);
        foreach (var entity in entities)
        {
            await GuardInsertAsync(entity, cancellationToken);
            await StampForInsertAsync(entity, cancellationToken);
        }

        // The driver is called only after every entity has passed its checks and been stamped.
        await GetCollectionCore<T>().InsertManyAsync(entities, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Synchronous counterpart of <see cref="InsertManyAsync"/>, with exactly the same guarantees.
    /// </summary>
    public void InsertMany<T>(IEnumerable<T> data)
    {
        var entities = Materialize(data);
        if (entities.Count == 0) return;

        EnsureCanCreate(DistinctRuntimeTypes(entities));
        foreach (var entity in entities)
        {
            GuardInsert(entity);
            StampForInsert(entity);
        }

        GetCollectionCore<T>().InsertMany(entities);
    }

    private static List<T> Materialize<T>(IEnumerable<T> data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // A List<T> is used as given rather than copied, so stamping changes the caller's own
        // entities in place.
        var entities = data is List<T> already ? already : data.ToList();
        foreach (var entity in entities)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(data));
        }
        return entities;
    }

    /// <summary>
    /// The runtime type is used, not T, so a subclass is checked as itself.
    /// </summary>
    private static Type[] DistinctRuntimeTypes<T>(List<T> entities) =>
        entities.Select(entity => entity!.GetType()).Distinct().ToArray();

    private async ValueTask EnsureCanCreateAsync(Type[] entityTypes, CancellationToken cancellationToken)
    {
        // With no guard, create checks are skipped entirely. The constructor only allows this when
        // CreatePermission is Off.
        if (_createPermissionGuard is null)
        {
            return;
        }
        foreach (var entityType in entityTypes)
        {
            await _createPermissionGuard.EnsureCanCreateAsync(entityType, cancellationToken);
        }
    }

    private void EnsureCanCreate(Type[] entityTypes)
    {
        var pending = EnsureCanCreateAsync(entityTypes, CancellationToken.None);
        // A result that already finished successfully is not turned into a Task. Any other result
        // is awaited by blocking, so its exception is rethrown here.
        if (!pending.IsCompletedSuccessfully)
        {
            pending.AsTask().GetAwaiter().GetResult();
        }
    }

    private async ValueTask StampForInsertAsync<T>(T entity, CancellationToken cancellationToken)
    {
        if (entity is EntityBase entityBase)
        {
            await _entityStamper.StampForInsertAsync(entityBase, cancellationToken);
        }
    }

    private void StampForInsert<T>(T entity)
    {
        if (entity is EntityBase entityBase)
        {
            _entityStamper.StampForInsert(entityBase);
        }
    }

    // -------------------------------------------------------------------
    // Update
    // -------------------------------------------------------------------

    public async Task<long> UpdateOneAsync<T>(
        FilterDefinition<T> filterDefinition,
        UpdateDefinition<T> update,
        UpdateOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        // The steps run in a fixed order: refuse upsert, refuse permission-array writes, field
        // guard, then secure filter. Stamping happens last, so audit fields are added after the
        // guard and the permission refusal have seen the caller's update.
        RefuseUpsertWhileCreatePermissionApplies<T>(options);
        RefusePermissionWrites(update);
        // In Enforce mode the guard can return a changed update, and that returned update is the
        // one sent.
        update = await GuardUpdateAsync(update, cancellationToken);
        var securedFilter = ApplySecurity(filterDefinition, EntityPermission.Update, applyRowLevelSecurity);
        var result = await GetCollectionCore<T>()
            .UpdateOneAsync(securedFilter, Stamp(update), options, cancellationToken);

        // An unacknowledged write returns 0 because it reports no modified count.
        return result.IsAcknowledged ? result.ModifiedCount : 0;
    }

    public Task<long> UpdateOneAsync<T>(
        Expression<Func<T, bool>> expression,
        UpdateDefinition<T> update,
        UpdateOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        UpdateOneAsync(ToFilter(expression), update, options, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Updates the first matching document with every set, populated, non-key property of
    /// <paramref name="entity"/> (security arrays and identity are never written). Fields are not
    /// whitespace-filtered: a blank string updates the field to blank.
    /// </summary>
    public Task<long> UpdateOneAsync<T>(
        Expression<Func<T, bool>> expression,
        T entity,
        UpdateOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // The filter is built from the expression, and the update from the entity's populated
        // properties, excluding NotWritableFromEntity.
        return UpdateOneAsync(ToFilter(expression), BuildUpdateFromEntity(entity), options, applyRowLevelSecurity, cancellationToken);
    }

    /// <summary>
    /// Updates the first matching document with one <c>$set</c> per provided key/value pair.
    /// Values are written as supplied - not whitespace-filtered - so a provided value always overrides
    /// the field. Provide at least one pair; an empty dictionary throws.
    ///
    /// SECURITY: do not pass user-supplied dictionary keys. Each key becomes a field name; a key such as
    /// <c>"IsMarkedToDelete"</c> would change fields the caller was not meant to touch. Build the
    /// dictionary from trusted field names only.
    /// </summary>
    public Task<long> UpdateOneAsync<T>(
        Expression<Func<T, bool>> expression,
        IDictionary<string, object?> updates,
        UpdateOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        UpdateOneAsync(ToFilter(expression), BuildUpdateFromDictionary<T>(updates), options, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Updates all matching documents.
    /// </summary>
    public async Task<long> UpdateManyAsync<T>(
        FilterDefinition<T> filterDefinition,
        UpdateDefinition<T> update,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        RefusePermissionWrites(update);
        update = await GuardUpdateAsync(update, cancellationToken);
        var securedFilter = ApplySecurity(filterDefinition, EntityPermission.Update, applyRowLevelSecurity);
        var result = await GetCollectionCore<T>()
            .UpdateManyAsync(securedFilter, Stamp(update), cancellationToken: cancellationToken);

        return result.IsAcknowledged ? result.ModifiedCount : 0;
    }

    public Task<long> UpdateManyAsync<T>(
        Expression<Func<T, bool>> expression,
        UpdateDefinition<T> update,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        UpdateManyAsync(ToFilter(expression), update, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Updates all matching documents with one <c>$set</c> per provided key/value pair.
    /// Values are written as supplied - not whitespace-filtered.
    ///
    /// SECURITY: do not pass user-supplied dictionary keys; each becomes a field name and can reshape
    /// the update. Build the dictionary from trusted field names only.
    /// </summary>
    public Task<long> UpdateManyAsync<T>(
        Expression<Func<T, bool>> expression,
        IDictionary<string, object?> updates,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        UpdateManyAsync(ToFilter(expression), BuildUpdateFromDictionary<T>(updates), applyRowLevelSecurity, cancellationToken);

    private void RefuseUpsertWhileCreatePermissionApplies<T>(UpdateOptions? options)
    {
        // The check applies only to an actual upsert on a permissioned, secured type while create
        // checks are on. Every other case returns at once.
        if (options?.IsUpsert != true
            || _options.CreatePermission == CreatePermissionMode.Off
            || !EntityPermissionFilter.IsPermissionedEntity(typeof(T))
            || _options.IsUnsecured(typeof(T)))
        {
            return;
        }

        var reason =
            $"An upsert on {typeof(T).Name} " +
            $"{(_options.CreatePermission == CreatePermissionMode.Shadow ? "would be refused" : "is refused")} " +
            $"because {nameof(MongoDbRepositoryOptions.CreatePermission)} is {_options.CreatePermission}. " +
            "An UpdateOptions with IsUpsert = true can insert a document, and that insert runs neither the " +
            "type-level create check nor insert stamping. Insert explicitly with InsertOne/InsertOneAsync, " +
            "or update without IsUpsert.";
        // Shadow mode logs the same reason text, worded as "would be refused", and the upsert then
        // runs.
        if (_options.CreatePermission == CreatePermissionMode.Shadow)
        {
            // Shadow mode only reports what would be refused and lets the upsert run.
            _logger.LogWarning("[create-permission:shadow] {Reason}", reason);
            return;
        }
        throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// Maps the names the permission arrays are written under - both the property name and its BSON
    /// element name from the class map - to the property name, so a write is recognised whichever of
    /// the two names it uses.
    /// </summary>
    internal static Dictionary<string, string> PermissionElementNames(
        BsonClassMap classMap)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fieldName in PermissionFieldNames)
        {
            // The property name is always mapped, so a write using the C# name is caught even when
            // the class map gives the element a different name.
            names[fieldName] = fieldName;
            var elementName = classMap.GetMemberMap(fieldName)?.ElementName;
            // A class-map alias is mapped back to the property name, so the refusal message names
            // the property.
            if (elementName is not null) names[elementName] = fieldName;
        }
        return names;
    }

    private void RefusePermissionWrites<T>(UpdateDefinition<T> update)
    {
        // This check is skipped when the option is off, when the type is not permissioned, and
        // when the type is marked unsecured.
        if (!_options.RefusePermissionFieldWrites || !EntityPermissionFilter.IsPermissionedEntity(typeof(T)) || _options.IsUnsecured(typeof(T)))
        {
            return;
        }

        var registry = BsonSerializer.SerializerRegistry;
        var rendered = update.Render(new RenderArgs<T>(registry.GetSerializer<T>(), registry)) as BsonDocument;
        // A pipeline update renders to an array rather than a document, so the cast yields null
        // and the update is refused instead of going unchecked.
        if (rendered is null)
        {
            throw new InvalidOperationException(
                $"Pipeline updates on {typeof(T).Name} are not supported while {nameof(MongoDbRepositoryOptions.RefusePermissionFieldWrites)} is enabled, because they cannot be inspected for permission field writes.");
        }

        // Written paths are checked under their class-map element names too, so an aliased field
        // cannot slip past the refusal.
        var permissionNames = PermissionElementNames(BsonClassMap.LookupClassMap(typeof(T)));
        foreach (var writtenField in WrittenFields(rendered))
        {
            // Only the first path segment is compared. For example, "RolesAllowedToRead.0" and
            // "IdsAllowedToRead.$[x]" both count as writes to the whole permission array.
            var root = writtenField.Split('.')[0];
            if (permissionNames.TryGetValue(root, out var propertyName))
            {
                throw new InvalidOperationException(
                    $"Updating '{propertyName}' on {typeof(T).Name} through the repository is refused because {nameof(MongoDbRepositoryOptions.RefusePermissionFieldWrites)} is enabled. Permission arrays are the security data.");
            }
        }
    }

    /// <summary>
    /// Every field an update definition writes - values, removals and rename targets - with dotted
    /// array paths intact.
    /// </summary>
    private static IEnumerable<string> WrittenFields(BsonDocument update)
    {
        foreach (var operation in update)
        {
            // Operators whose argument is not a document are skipped, because they name no fields.
            if (operation.Value is not BsonDocument fields) continue;
            foreach (var field in fields)
            {
                yield return field.Name;
                // A $rename yields both the source and the target name, so renaming a field onto a
                // permission array, or away from one, is caught.
                if (operation.Name == "$rename" && field.Value.IsString)
                {
                    yield return field.Value.AsString;
                }
            }
        }
    }

    /// <summary>
    /// Appends the audit fields to an update when <c>StampAuditFieldsOnUpdate</c> is enabled.
    /// </summary>
    private UpdateDefinition<T> Stamp<T>(UpdateDefinition<T> update) =>
        _options.StampAuditFieldsOnUpdate
            ? _entityStamper.AppendAuditFields(update)
            : update;

    /// <summary>
    /// Builds a <c>$set</c> from every populated, non-key property of <paramref name="entity"/>. Identity,
    /// audit and security array properties are excluded.
    /// </summary>
    internal static UpdateDefinition<T> BuildUpdateFromEntity<T>(T entity)
    {
        var builder = Builders<T>.Update;
        var definitions = new List<UpdateDefinition<T>>();

        foreach (var property in typeof(T).GetProperties())
        {
            // Indexers and properties that are get-only or set-only are skipped, because they
            // cannot be read back or have no settable counterpart.
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0) continue;
            // Identity, audit and permission properties are never copied from the entity, whatever
            // values it holds.
            if (NotWritableFromEntity.Contains(property.Name)) continue;

            var value = property.GetValue(entity);
            // Null properties are left out, so this overload cannot set a field to null.
            if (value is null) continue;

            // A non-nullable value type still holding its default is indistinguishable from one never
            // assigned, so it is not written. Nullable<T> is not affected by this check.
            if (IsDeclaredDefault(property.PropertyType, value)) continue;

            definitions.Add(builder.Set(property.Name, value));
        }

        // An entity with nothing to write throws instead of sending an empty update.
        if (definitions.Count == 0)
        {
            throw new ArgumentException($"No populated, updatable properties were found on '{typeof(T).Name}'.", nameof(entity));
        }

        // The update is combined under each property name, not its class-map element name.
        return builder.Combine(definitions);
    }

    private static bool IsDeclaredDefault(Type propertyType, object value) =>
        propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) is null &&
        value.Equals(Activator.CreateInstance(propertyType));

    /// <summary>
    /// Builds an update with one <c>$set</c> per dictionary pair. Values are wrapped as BSON as-is -
    /// not whitespace-filtered, so a provided value, empty or otherwise, always overrides the field.
    /// </summary>
    private static UpdateDefinition<T> BuildUpdateFromDictionary<T>(IDictionary<string, object?> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);

        if (updates.Count == 0)
        {
            throw new ArgumentException("At least one field must be supplied.", nameof(updates));
        }

        var setFields = new BsonDocument();
        foreach (var pair in updates)
        {
            // A null value is written as BSON null, so the key sets the field to null instead of
            // being skipped.
            setFields.Add(pair.Key, BsonValue.Create(pair.Value) ?? BsonNull.Value);
        }

        // The keys are used directly as field names, so a dotted key writes a nested path.
        return new BsonDocumentUpdateDefinition<T>(new BsonDocument("$set", setFields));
    }

    // -------------------------------------------------------------------
    // Delete
    // -------------------------------------------------------------------

    public async Task<long> DeleteOneAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        // Deletes use the Delete permission. They get no soft-delete condition, so documents
        // already marked deleted are still removed.
        var securedFilter = ApplySecurity(filterDefinition, EntityPermission.Delete, applyRowLevelSecurity);
        var result = await GetCollectionCore<T>().DeleteOneAsync(securedFilter, cancellationToken);

        return result.IsAcknowledged ? result.DeletedCount : 0;
    }

    public Task<long> DeleteOneAsync<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        DeleteOneAsync(ToFilter(expression), applyRowLevelSecurity, cancellationToken);

    public long DeleteOne<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null)
    {
        var securedFilter = ApplySecurity(ToFilter(expression), EntityPermission.Delete, applyRowLevelSecurity);
        var result = GetCollectionCore<T>().DeleteOne(securedFilter);

        return result.IsAcknowledged ? result.DeletedCount : 0;
    }

    public async Task<long> DeleteManyAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var securedFilter = ApplySecurity(filterDefinition, EntityPermission.Delete, applyRowLevelSecurity);
        var result = await GetCollectionCore<T>().DeleteManyAsync(securedFilter, cancellationToken);

        return result.IsAcknowledged ? result.DeletedCount : 0;
    }

    public Task<long> DeleteManyAsync<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        DeleteManyAsync(ToFilter(expression), applyRowLevelSecurity, cancellationToken);

    public long DeleteMany<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null)
    {
        var securedFilter = ApplySecurity(ToFilter(expression), EntityPermission.Delete, applyRowLevelSecurity);
        var result = GetCollectionCore<T>().DeleteMany(securedFilter);

        return result.IsAcknowledged ? result.DeletedCount : 0;
    }

    // -------------------------------------------------------------------
    // Read
    // -------------------------------------------------------------------

    public long GetCountByFilterDefinition<T>(
        FilterDefinition<T> filterDefinition,
        bool? applyRowLevelSecurity = null) =>
        GetCollectionCore<T>().CountDocuments(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity));

    public long GetDocumentCount<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null) =>
        GetCountByFilterDefinition(ToFilter(expression), applyRowLevelSecurity);

    public Task<long> GetCountByFilterDefinitionAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        GetCollectionCore<T>().CountDocumentsAsync(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), cancellationToken: cancellationToken);

    public Task<long> GetDocumentCountAsync<T>(
        Expression<Func<T, bool>> expression,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        GetCountByFilterDefinitionAsync(ToFilter(expression), applyRowLevelSecurity, cancellationToken);

    public bool Exists<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null)
    {
        var securedFilter = ApplyReadSecurity(ToFilter(expression), applyRowLevelSecurity);
        // Any() uses FindQuery, so the read mask's projection is also applied to this existence
        // check.
        return FindQuery(securedFilter, options).Any();
    }

    public Task<bool> ExistsAsync<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var securedFilter = ApplyReadSecurity(ToFilter(expression), applyRowLevelSecurity);
        return FindQuery(securedFilter, options).AnyAsync(cancellationToken);
    }

    public T? FindOne<T>(
        FilterDefinition<T> filterDefinition,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null) =>
        FindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), options).FirstOrDefault();

    /// <summary>
    /// Returns the first matching entity, or <c>null</c> when no entity matches.
    /// </summary>
    public T? FindOne<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null) =>
        FindOne(ToFilter(expression), options, applyRowLevelSecurity);

    /// <summary>
    /// Returns the first matching entity, or <c>null</c> when no entity matches.
    /// </summary>
    public Task<T?> FindOneAsync<T>(
        FilterDefinition<T> filterDefinition,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), options).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Returns the first matching entity, or <c>null</c> when no entity matches.
    /// </summary>
    public Task<T?> FindOneAsync<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindOneAsync(ToFilter(expression), options, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Returns all matching entities.
    /// </summary>
    public List<T> Find<T>(
        FilterDefinition<T> filterDefinition,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null) =>
        FindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), options).ToList();

    /// <summary>
    /// Returns all matching entities.
    /// </summary>
    public List<T> Find<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null) =>
        Find(ToFilter(expression), options, applyRowLevelSecurity);

    /// <summary>
    /// Returns all matching entities.
    /// </summary>
    public Task<List<T>> FindAsync<T>(
        FilterDefinition<T> filterDefinition,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), options).ToListAsync(cancellationToken);

    /// <summary>
    /// Returns all matching entities.
    /// </summary>
    public Task<List<T>> FindAsync<T>(
        Expression<Func<T, bool>> expression,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindAsync(ToFilter(expression), options, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Returns all matching entities using the full MongoDB <see cref="FindOptions{TDocument, TProjection}"/>
    /// (sort, limit, skip, projection, comment, collation, hint, ...). The tenant filter and permission
    /// filter are still applied.
    /// </summary>
    public async Task<List<T>> FindWithOptionAsync<T>(
        FilterDefinition<T> filterDefinition,
        FindOptions<T, T>? findOptions = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var securedFilter = ApplyReadSecurity(filterDefinition, applyRowLevelSecurity);

        // A caller's own projection is still forced through the read mask.
        if (TryResolveReadMask<T>(out var mask))
        {
            // Options are created when the caller passed none, so the mask projection can be set
            // on them. A caller's options object has its Projection overwritten.
            findOptions ??= new FindOptions<T, T>();
            // With no caller projection the mask stands alone, so the cursor is projected to the
            // readable fields.
            findOptions.Projection = findOptions.Projection is null
                ? BuildReadProjection<T, T>(mask)
                : _fieldProjectionBuilder!.Merge<T, T>(typeof(T), findOptions.Projection, mask);
        }

        var cursor = await GetCollectionCore<T>().FindAsync(securedFilter, findOptions, cancellationToken);
        return await cursor.ToListAsync(cancellationToken);
    }

    public Task<List<T>> FindWithOptionAsync<T>(
        Expression<Func<T, bool>> expression,
        FindOptions<T, T>? findOptions = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindWithOptionAsync(ToFilter(expression), findOptions, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Returns every entity in the collection.
    /// </summary>
    public List<T> FindAll<T>(bool? applyRowLevelSecurity = null) =>
        Find(Builders<T>.Filter.Empty, applyRowLevelSecurity: applyRowLevelSecurity);

    /// <summary>
    /// Returns every entity in the collection.
    /// </summary>
    public Task<List<T>> FindAllAsync<T>(bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default) =>
        FindAsync(Builders<T>.Filter.Empty, applyRowLevelSecurity: applyRowLevelSecurity, cancellationToken: cancellationToken);

    /// <summary>
    /// Returns matching entities projected to a subset of fields.
    ///
    /// Kept synchronous for existing callers; new code should prefer the async
    /// <c>FindWithProjectionAsync</c> overloads.
    /// </summary>
    public List<TResult> FindWithProjection<T, TResult>(
        FilterDefinition<T> filterDefinition,
        ProjectionDefinition<T, TResult>? projectionDefinition = null,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null)
    {
        var securedFilter = ApplyReadSecurity(filterDefinition, applyRowLevelSecurity);
        var query = FindQuery(securedFilter, options);
        // With no projection, whole entities are read and cast. TResult must therefore be T or a
        // type that T converts to by reference.
        return projectionDefinition is null
            ? query.ToList().Cast<TResult>().ToList()
            : query.Project(EnforceProjection(projectionDefinition)).ToList();
    }

    public List<TResult> FindWithProjection<T, TResult>(
        Expression<Func<T, bool>> expression,
        ProjectionDefinition<T, TResult>? projectionDefinition = null,
        FindOptions? options = null,
        bool? applyRowLevelSecurity = null) =>
        FindWithProjection(ToFilter(expression), projectionDefinition, options, applyRowLevelSecurity);

    /// <summary>
    /// Returns matching entities projected to a subset of fields, enumerating the cursor
    /// asynchronously. Sort, skip and limit from <paramref name="findOptions"/> are honoured.
    /// </summary>
    public async Task<List<TResult>> FindWithProjectionAsync<T, TResult>(
        FilterDefinition<T> filterDefinition,
        ProjectionDefinition<T, TResult>? projectionDefinition = null,
        FindOptions<T, TResult>? findOptions = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var query = BuildFindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), findOptions);

        return projectionDefinition is null
            ? (await query.ToListAsync(cancellationToken)).Cast<TResult>().ToList()
            : await query.Project(EnforceProjection(projectionDefinition)).ToListAsync(cancellationToken);
    }

    public async Task<List<TResult>> FindWithProjectionAsync<T, TResult>(
        Expression<Func<T, bool>> expression,
        Expression<Func<T, TResult>>? projectionExpression = null,
        FindOptions<T, TResult>? findOptions = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var query = BuildFindQuery(ApplyReadSecurity(ToFilter(expression), applyRowLevelSecurity), findOptions);

        if (projectionExpression is null)
        {
            return (await query.ToListAsync(cancellationToken)).Cast<TResult>().ToList();
        }

        // The selector is checked against the read mask before the query is sent; the driver then
        // translates it to a $project stage.
        VerifyProjection(projectionExpression);
        return await query.Project(projectionExpression).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the base find query for the options-taking read overloads, honouring the sort, skip and
    /// limit of <see cref="FindOptions{TDocument,TProjection}"/>.
    /// </summary>
    private IFindFluent<T, T> BuildFindQuery<T, TResult>(
        FilterDefinition<T> filterDefinition, FindOptions<T, TResult>? options)
    {
        // FindOptions are not passed through. Only Sort, Skip and Limit are copied onto the fluent
        // query, and every other option is ignored.
        var query = FindQuery(filterDefinition, null);
        if (options?.Sort is not null)
        {
            query = query.Sort(options.Sort);
        }
        if (options?.Skip is not null)
        {
            query = query.Skip(options.Skip);
        }
        if (options?.Limit is not null)
        {
            query = query.Limit(options.Limit);
        }
        return query;
    }

    /// <summary>
    /// Returns a page of matching entities together with the total matching count.
    /// </summary>
    public async Task<(List<T> Items, long Total)> FindPagedAsync<T>(
        FilterDefinition<T> filterDefinition,
        int page,
        int pageSize,
        SortDefinition<T>? sort = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);

        var securedFilter = ApplyReadSecurity(filterDefinition, applyRowLevelSecurity);
        var totalCount = await GetCollectionCore<T>()
            .CountDocumentsAsync(securedFilter, cancellationToken: cancellationToken);

        var query = FindQuery(securedFilter, null);
        if (sort is not null) query = query.Sort(sort);
        // For example, page 2 with pageSize 25 skips 25 documents and takes the next 25.
        var results = await query.Skip((page - 1) * pageSize).Limit(pageSize).ToListAsync(cancellationToken);

        return (results, totalCount);
    }

    /// <summary>
    /// Returns the distinct values of <paramref name="fieldName"/> with their counts, sorted by value,
    /// optionally with the first value of <paramref name="categoryName"/> per group.
    /// </summary>
    public List<BsonDocument> GetDistinctCountByField<T>(
        FilterDefinition<T> filterDefinition, string fieldName, string categoryName, bool? applyRowLevelSecurity = null) =>
        GetCollectionCore<T>().Aggregate()
            .Match(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity))
            .Group(BuildDistinctCountGroupStage<T>(fieldName, categoryName))
            .Sort(new BsonDocument("_id", 1))
            .ToList();

    public List<BsonDocument> GetDistinctCountByField<T>(
        Expression<Func<T, bool>> expression, string fieldName, string categoryName, bool? applyRowLevelSecurity = null) =>
        GetDistinctCountByField(ToFilter(expression), fieldName, categoryName, applyRowLevelSecurity);

    /// <summary>
    /// Returns the distinct values of <paramref name="fieldName"/> with their counts, sorted by value,
    /// optionally with the first value of <paramref name="categoryName"/> per group.
    /// </summary>
    public Task<List<BsonDocument>> GetDistinctCountByFieldAsync<T>(
        FilterDefinition<T> filterDefinition, string fieldName, string categoryName,
        bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default) =>
        GetCollectionCore<T>().Aggregate()
            .Match(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity))
            .Group(BuildDistinctCountGroupStage<T>(fieldName, categoryName))
            .Sort(new BsonDocument("_id", 1))
            .ToListAsync(cancellationToken);

    public Task<List<BsonDocument>> GetDistinctCountByFieldAsync<T>(
        Expression<Func<T, bool>> expression, string fieldName, string categoryName,
        bool? applyRowLevelSecurity = null, CancellationToken cancellationToken = default) =>
        GetDistinctCountByFieldAsync(ToFilter(expression), fieldName, categoryName, applyRowLevelSecurity, cancellationToken);

    private BsonDocument BuildDistinctCountGroupStage<T>(string fieldName, string categoryName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // Both the grouped field and the category field must be readable, because their values
        // appear in the output.
        EnforceFieldReadable<T>(fieldName);
        EnforceFieldReadable<T>(categoryName);

        var group = new BsonDocument
        {
            { "_id", "$" + fieldName },
            { "count", new BsonDocument("$sum", 1) }
        };
        // An empty categoryName leaves the category output out. A null categoryName is also let
        // through by EnforceFieldReadable.
        if (!string.IsNullOrEmpty(categoryName))
        {
            group.Add("category", new BsonDocument("$first", "$" + categoryName));
        }
        return group;
    }

    /// <summary>
    /// Returns the distinct values of a field among the matching documents.
    /// </summary>
    public Task<IAsyncCursor<TField>> GetDistinctValueByFieldAsync<T, TField>(
        FieldDefinition<T, TField> field,
        FilterDefinition<T> filterDefinition,
        DistinctOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(field);
        // The field name is rendered only in Enforce mode, because the readable-field check is a
        // no-op otherwise.
        if (IsEnforcing())
        {
            EnforceFieldReadable<T>(RenderFieldName(field));
        }
        return GetCollectionCore<T>().DistinctAsync(field, ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), options, cancellationToken);
    }

    internal static string RenderFieldName<T, TField>(FieldDefinition<T, TField> field) =>
        field.Render(new RenderArgs<T>(BsonSerializer.SerializerRegistry.GetSerializer<T>(), BsonSerializer.SerializerRegistry)).FieldName;

    public Task<IAsyncCursor<TField>> GetDistinctValueByFieldAsync<T, TField>(
        FieldDefinition<T, TField> field,
        Expression<Func<T, bool>> expression,
        DistinctOptions? options = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        GetDistinctValueByFieldAsync(field, ToFilter(expression), options, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Sums a decimal field over the matching documents; missing values count as zero. Returns
    /// <c>null</c> when nothing matches.
    /// </summary>
    public async Task<decimal?> AggregateSumAsync<T>(
        Expression<Func<T, bool>> filterExpression,
        Expression<Func<T, decimal?>> sumExpression,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var securedFilter = ApplyReadSecurity(ToFilter(filterExpression), applyRowLevelSecurity);
        var sumFieldName = GetFieldName(sumExpression, nameof(sumExpression));
        EnforceFieldReadable<T>(sumFieldName);

        var group = new BsonDocument
        {
            { "_id", BsonNull.Value },
            { "total", new BsonDocument("$sum", new BsonDocument("$ifNull", new BsonArray { "$" + sumFieldName, 0 })) }
        };

        var result = await GetCollectionCore<T>().Aggregate()
            .Match(securedFilter)
            .Group(group)
            .FirstOrDefaultAsync(cancellationToken);

        // No matching documents means no group, so the result is null rather than 0.
        return result?["total"].ToDecimal();
    }

    /// <summary>
    /// Sums a decimal field over the matching documents, grouped by another field. Groups with a null
    /// key are left out, and groups whose key is not a <typeparamref name="TKey"/> are skipped with a warning.
    /// </summary>
    public async Task<Dictionary<TKey, decimal?>> AggregateGroupedSumAsync<T, TKey>(
        Expression<Func<T, bool>> filterExpression,
        Expression<Func<T, decimal>> sumExpression,
        Expression<Func<T, TKey>> groupByExpression,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var securedFilter = ApplyReadSecurity(ToFilter(filterExpression), applyRowLevelSecurity);
        var sumFieldName = GetFieldName(sumExpression, nameof(sumExpression));
        var groupFieldName = GetFieldName(groupByExpression, nameof(groupByExpression));
        EnforceFieldReadable<T>(sumFieldName);
        EnforceFieldReadable<T>(groupFieldName);

        var group = new BsonDocument
        {
            { "_id", "$" + groupFieldName },
            { "total", new BsonDocument("$sum", new BsonDocument("$ifNull", new BsonArray { "$" + sumFieldName, 0 })) }
        };

        var groups = await GetCollectionCore<T>().Aggregate()
            .Match(securedFilter)
            .Group(group)
            .ToListAsync(cancellationToken);

        var totals = new Dictionary<TKey, decimal?>();
        foreach (var document in groups)
        {
            // A null group key is dropped because a Dictionary cannot hold a null key.
            if (document["_id"].IsBsonNull) continue;

            var key = BsonTypeMapper.MapToDotNetValue(document["_id"]);
            // The key's BSON type must map exactly to TKey. For example, an Int32 key with TKey of
            // long is logged and skipped, not converted.
            if (key is TKey typedKey)
            {
                totals[typedKey] = document["total"].ToDecimal();
            }
            else
            {
                _logger.LogWarning(
                    "Grouped sum on {Entity}.{Field} produced a key of type {ActualType} that is not a {ExpectedType}. The group was skipped.",
                    typeof(T).Name, groupFieldName, key?.GetType().Name ?? "null", typeof(TKey).Name);
            }
        }
        return totals;
    }

    private static string GetFieldName<T, TValue>(Expression<Func<T, TValue>> expression, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(expression, parameterName);

        // A UnaryExpression appears when the member is converted, for example a decimal property
        // boxed or widened to the selector's type. Only a direct member access on the parameter
        // gives a name.
        var member = expression.Body as MemberExpression
                     ?? (expression.Body as UnaryExpression)?.Operand as MemberExpression;
        // The C# member name is returned, not the class-map element name.
        return member?.Member.Name
               ?? throw new ArgumentException("The expression must directly reference a property.", parameterName);
    }

    /// <summary>
    /// Starts an aggregation on the collection with the read filter as its first stage and, when the
    /// field mask restricts reads, the mask's projection as the second.
    /// </summary>
    public IAggregateFluent<T> Aggregate<T>(bool? applyRowLevelSecurity = null, AggregateOptions? options = null)
    {
        var securedFilter = ApplyReadSecurity(Builders<T>.Filter.Empty, applyRowLevelSecurity);
        // The secured $match is the first stage, so every stage the caller chains on sees only
        // permitted documents.
        var aggregate = GetCollectionCore<T>().Aggregate(options).Match(securedFilter);
        var projection = EnforceReadProjection<T>();
        return projection is not null
            ? aggregate.Project<T>(new BsonDocumentProjectionDefinition<T, T>(projection))
            : aggregate;
    }

    /// <summary>
    /// Returns the raw collection. It bypasses row-level and field-level security, so it is refused while
    /// field security is enforcing and reported while it is shadowing.
    /// </summary>
    public IMongoCollection<T> GetCollection<T>()
    {
        // The raw collection is only policed while field security is on and no unrestricted-access
        // setting has been configured. Otherwise it is returned without a warning.
        if (_options.EnableFieldLevelSecurity && _options.UnrestrictedCollectionAccess == default)
        {
            if (_options.FieldSecurityMode == FieldSecurityMode.Enforce)
            {
                throw new InvalidOperationException(
                    $"{nameof(GetCollection)}<{typeof(T).Name}> returns a collection that bypasses row-level and " +
                    $"field-level security, which is refused while field security is enforcing. Use {nameof(Aggregate)} for pipelines, one of the filtered methods on this interface, or {nameof(GetUnrestrictedCollection)} with a reason if the bypass is genuinely needed.");
            }
            _logger.LogWarning(
                "[field-security:shadow] {Method}<{Entity}> bypasses row-level and field-level security and will be refused once enforcement is on.",
                nameof(GetCollection), typeof(T).Name);
        }
        return GetCollectionCore<T>();
    }

    /// <summary>
    /// Returns the raw collection, bypassing row-level and field-level security. The reason is logged.
    /// </summary>
    public IMongoCollection<T> GetUnrestrictedCollection<T>(string reason)
    {
        // A blank reason is refused, so every unrestricted access leaves a non-empty reason in the
        // log.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        _logger.LogWarning(
            "Unrestricted collection access to {Entity} was granted, bypassing row-level and field-level security. Reason: {Reason}",
            typeof(T).Name, reason);
        return GetCollectionCore<T>();
    }

    internal IMongoCollection<T> GetCollectionCore<T>()
    {
        var context = _securityContextProvider.GetSecurityContext();
        var tenantContext = _dataContextProvider.GetTenantDataContext(context.TenantId)
                            ?? throw new InvalidOperationException($"No Mongo data context is registered for tenant '{context.TenantId}'.");
        return tenantContext.GetCollection<T>(_collectionNameResolver.Resolve<T>());
    }

    private static FilterDefinition<T> ToFilter<T>(Expression<Func<T, bool>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        return Builders<T>.Filter.Where(expression);
    }

    internal FilterDefinition<T> ApplyReadSecurity<T>(
        FilterDefinition<T> filterDefinition, bool? applyRowLevelSecurity, bool includeSoftDeleted = false)
    {
        // The shadow report is made for every typed read before the filter is built. It never
        // changes the filter.
        ShadowRead<T>();

        var filter = ApplySecurity(filterDefinition, EntityPermission.Read, applyRowLevelSecurity);
        // The soft-delete condition is added only for permissioned entity types, which carry
        // IsMarkedToDelete.
        if (!includeSoftDeleted && _options.ExcludeSoftDeletedByDefault && EntityPermissionFilter.IsPermissionedEntity(typeof(T)))
        {
            filter = Builders<T>.Filter.And(filter,
                Builders<T>.Filter.Ne(new StringFieldDefinition<T, bool>("IsMarkedToDelete"), true));
        }
        return filter;
    }

    // In shadow mode, reports the read mask without changing the read.
    private void ShadowRead<T>()
    {
        if (!IsShadowing())
        {
            return;
        }

        try
        {
            var pending = _fieldMaskResolver!.ResolveAsync(typeof(T), FieldOperation.Read);
            // A mask resolved synchronously is reported inline. Otherwise a continuation reports
            // it later, so the read is never held up by shadow reporting.
            if (pending.IsCompletedSuccessfully)
            {
                SafeReportRead<T>(pending.Result);
                return;
            }

            pending.AsTask().ContinueWith(
                task =>
                {
                    // A faulted or cancelled resolve is dropped without a report.
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        SafeReportRead<T>(task.Result);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            // Failures in shadow reporting are logged by exception type only and never fail the
            // read.
            LogShadowFailure<T>(exception);
        }
    }

    private void SafeReportRead<T>(FieldMask mask)
    {
        try
        {
            _shadowReporter!.ReportRead(typeof(T), mask);
        }
        catch (Exception exception)
        {
            LogShadowFailure<T>(exception);
        }
    }

    private async Task<UpdateDefinition<T>> GuardUpdateAsync<T>(UpdateDefinition<T> update, CancellationToken cancellationToken)
    {
        if (!IsFieldSecurityActive() || _fieldWriteGuard is null)
        {
            return update;
        }

        // In shadow mode the guard runs but its result is thrown away. The caller's original
        // update is sent, and guard errors are only logged.
        if (IsShadowing())
        {
            try
            {
                await EvaluateUpdateAsync(update, cancellationToken);
            }
            catch (Exception exception)
            {
                LogShadowFailure<T>(exception);
            }
            return update;
        }

        return await EvaluateUpdateAsync(update, cancellationToken);
    }

    private async Task<UpdateDefinition<T>> EvaluateUpdateAsync<T>(UpdateDefinition<T> update, CancellationToken cancellationToken)
    {
        var writeMask = await _fieldMaskResolver!.ResolveAsync(typeof(T), FieldOperation.Update, cancellationToken);
        // The read mask is passed along with the update mask, so the guard can judge fields the
        // caller may update but not read.
        var readMask = await _fieldMaskResolver.ResolveAsync(typeof(T), FieldOperation.Read, cancellationToken);
        return _fieldWriteGuard!.Enforce(update, writeMask, readMask);
    }

    private async Task GuardInsertAsync<T>(T data, CancellationToken cancellationToken)
    {
        // A null document, inactive field security or a missing guard skips the insert check.
        if (!IsFieldSecurityActive() || _fieldWriteGuard is null || data is null)
        {
            return;
        }

        if (IsShadowing())
        {
            try
            {
                var shadowMask = await _fieldMaskResolver!.ResolveAsync(typeof(T), FieldOperation.Insert, cancellationToken);
                _fieldWriteGuard.EnforceInsert(data, shadowMask);
            }
            catch (Exception exception)
            {
                LogShadowFailure<T>(exception);
            }
            return;
        }

        var mask = await _fieldMaskResolver!.ResolveAsync(typeof(T), FieldOperation.Insert, cancellationToken);
        _fieldWriteGuard.EnforceInsert(data, mask);
    }

    /// <summary>
    /// Refuses a replacement for a caller who may not update and read every field of the schema:
    /// the replacement writes each one, and erases one that it leaves empty.
    /// </summary>
    private async Task GuardReplacementAsync<T>(CancellationToken cancellationToken)
    {
        if (!IsFieldSecurityActive() || _fieldWriteGuard is null || _fieldSchemaProvider is null)
        {
            return;
        }

        var paths = _fieldSchemaProvider.For(typeof(T)).Fields.Select(field => field.FieldPath).ToList();
        // Both masks are checked, as the guard checks the fields of an update against both.
        foreach (var operation in new[] { FieldOperation.Update, FieldOperation.Read })
        {
            var mask = await _fieldMaskResolver!.ResolveAsync(typeof(T), operation, cancellationToken);
            _fieldWriteGuard.EnforceFieldPaths<T>(paths, FieldOperation.Update, mask);
        }
    }

    private void GuardInsert<T>(T data)
    {
        if (!IsFieldSecurityActive() || _fieldWriteGuard is null || data is null)
        {
            return;
        }

        if (IsShadowing())
        {
            try
            {
                _fieldWriteGuard.EnforceInsert(data, ResolveMask<T>(FieldOperation.Insert));
            }
            catch (Exception exception)
            {
                LogShadowFailure<T>(exception);
            }
            return;
        }

        _fieldWriteGuard.EnforceInsert(data, ResolveMask<T>(FieldOperation.Insert));
    }

    private bool IsFieldSecurityActive() =>
        _options.EnableFieldLevelSecurity && _fieldMaskResolver is not null;

    private bool IsShadowing() =>
        _options.EnableFieldLevelSecurity
        && _options.FieldSecurityMode == FieldSecurityMode.Shadow
        && _fieldMaskResolver is not null
        && _shadowReporter is not null;

    internal IFindFluent<T, T> FindQuery<T>(FilterDefinition<T> filterDefinition, FindOptions? options)
    {
        var query = GetCollectionCore<T>().Find(filterDefinition, options);
        var projection = EnforceReadProjection<T>();
        return projection is not null
            ? query.Project<T>(new BsonDocumentProjectionDefinition<T, T>(projection))
            : query;
    }

    private BsonDocument? EnforceReadProjection<T>()
    {
        if (!IsEnforcing() || _fieldProjectionBuilder is null)
        {
            return null;
        }

        var mask = ResolveMask<T>(FieldOperation.Read);
        // A mask that allows every field produces no projection, so whole documents are returned.
        return mask.AllowsAll ? null : _fieldProjectionBuilder.BuildReadProjection(typeof(T), mask);
    }

    internal ProjectionDefinition<T, TResult> EnforceProjection<T, TResult>(ProjectionDefinition<T, TResult> projection) =>
        TryResolveReadMask<T>(out var mask)
            ? _fieldProjectionBuilder!.Merge(typeof(T), projection, mask)
            : projection;

    internal void VerifyProjection<T, TResult>(Expression<Func<T, TResult>> projection)
    {
        if (TryResolveReadMask<T>(out var mask))
        {
            _fieldProjectionBuilder!.Verify(typeof(T), projection, mask);
        }
    }

    private bool TryResolveReadMask<T>(out FieldMask mask)
    {
        mask = default;
        // A false result means no restricting read mask applies. The out value is then default and
        // must not be used.
        if (!IsEnforcing() || _fieldProjectionBuilder is null)
        {
            return false;
        }

        var resolved = ResolveMask<T>(FieldOperation.Read);
        if (resolved.AllowsAll)
        {
            return false;
        }

        mask = resolved;
        return true;
    }

    private ProjectionDefinition<T, TResult> BuildReadProjection<T, TResult>(in FieldMask mask) =>
        new BsonDocumentProjectionDefinition<T, TResult>(
            _fieldProjectionBuilder!.BuildReadProjection(typeof(T), mask)
            ?? throw new InvalidOperationException($"A restricting field mask for '{typeof(T).Name}' produced no projection."));

    // Refuses a read of a field the caller's read mask denies. Names the schema does not know are let through.
    private void EnforceFieldReadable<T>(string nameOrPath)
    {
        if (string.IsNullOrWhiteSpace(nameOrPath) || !IsEnforcing() || _fieldSchemaProvider is null)
        {
            return;
        }

        var mask = ResolveMask<T>(FieldOperation.Read);
        if (mask.AllowsAll)
        {
            return;
        }

        var schema = _fieldSchemaProvider.For(typeof(T));
        var normalized = FieldPathNormalizer.Normalize(nameOrPath);
        // A name is looked up first as a schema key and then as a property path. A name the schema
        // does not know is let through.
        if (!schema.TryGetIndex(normalized, out var index) && !schema.TryGetIndexByPropertyPath(normalized, out index))
        {
            return;
        }

        if (!mask.Allows(index))
        {
            throw new FieldSecurityViolationException(typeof(T), FieldOperation.Read, [normalized]);
        }
    }

    private bool IsEnforcing() =>
        _options.EnableFieldLevelSecurity
        && _options.FieldSecurityMode == FieldSecurityMode.Enforce
        && _fieldMaskResolver is not null;

    private FieldMask ResolveMask<T>(FieldOperation operation)
    {
        var pending = _fieldMaskResolver!.ResolveAsync(typeof(T), operation);
        // Blocks only when the resolver did not complete synchronously.
        return pending.IsCompletedSuccessfully ? pending.Result : pending.AsTask().GetAwaiter().GetResult();
    }

    private void LogShadowFailure<T>(Exception exception) =>
        _logger.LogWarning(
            "[field-security:shadow] Evaluation for {Entity} failed and was skipped. ErrorType: {ErrorType}",
            typeof(T).Name, exception.GetType().Name);

    private FilterDefinition<T> ApplySecurity<T>(
        FilterDefinition<T> filterDefinition, EntityPermission permission, bool? applyRowLevelSecurity)
    {
        var filter = filterDefinition ?? Builders<T>.Filter.Empty;
        // An explicit applyRowLevelSecurity overrides the option's default, and false sends the
        // filter unchanged.
        if (!(applyRowLevelSecurity ?? _options.ApplyRowLevelSecurityByDefault))
        {
            return filter;
        }
        return _permissionFilter.Apply(filter, permission);
    }

    public RepositoryQuery<T> Query<T>(bool? applyRowLevelSecurity = null) =>
        new(this, applyRowLevelSecurity);

    /// <summary>
    /// Returns <c>true</c> when exactly <paramref name="expectedCount"/> readable documents match.
    /// </summary>
    public async Task<bool> ExistsAllAsync<T>(
        Expression<Func<T, bool>> expression,
        int expectedCount,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expression);
        // For example, with expectedCount 3 the result is true only if exactly 3 documents match.
        // Four matches return false.
        ArgumentOutOfRangeException.ThrowIfNegative(expectedCount);

        var securedFilter = ApplyReadSecurity(ToFilter(expression), applyRowLevelSecurity);
        var count = await GetCollectionCore<T>()
            .CountDocumentsAsync(securedFilter, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return count == expectedCount;
    }

    /// <summary>
    /// Runs an aggregation pipeline on the entity collection, with the read filter prepended as a
    /// leading <c>$match</c>.
    /// </summary>
    public async Task<List<TResult>> AggregateAsync<T, TResult>(
        IEnumerable<BsonDocument> pipeline,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pipeline);

        var stages = pipeline.ToList();
        foreach (var stage in stages)
        {
            foreach (var forbidden in ForbiddenPipelineStages)
            {
                if (stage.Contains(forbidden))
                {
                    throw new InvalidOperationException(
                        $"An aggregation containing {forbidden} is refused: it writes a whole collection, which neither the row filter nor the field mask can police. Read the documents and write them back through the repository instead.");
                }
            }
        }

        // The filter is rendered with the collection's serializer so it can be placed as a raw
        // $match stage.
        var rendered = ApplyReadSecurity(Builders<T>.Filter.Empty, applyRowLevelSecurity)
            .Render(new RenderArgs<T>(GetCollectionCore<T>().DocumentSerializer, GetCollectionCore<T>().Settings.SerializerRegistry));
        // Caller stages follow this $match, so they only see documents that pass the read filter.
        stages.Insert(0, new BsonDocument("$match", rendered));
        // The mask's $project follows it, as in Aggregate, so caller stages see masked documents.
        var projection = EnforceReadProjection<T>();
        if (projection is not null) stages.Insert(1, new BsonDocument("$project", projection));

        return await GetCollectionCore<T>()
            .Aggregate(PipelineDefinition<T, TResult>.Create(stages), cancellationToken: cancellationToken)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a page of matching documents projected with <paramref name="projection"/>, together with
    /// the total matching count.
    /// </summary>
    public async Task<(List<TResult> Items, long Total)> FindPagedWithProjectionAsync<T, TResult>(
        FilterDefinition<T> filterDefinition,
        ProjectionDefinition<T, TResult> projection,
        int page,
        int pageSize,
        SortDefinition<T>? sort = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);

        var securedFilter = ApplyReadSecurity(filterDefinition, applyRowLevelSecurity);
        var collection = GetCollectionCore<T>();
        var totalCount = await collection.CountDocumentsAsync(securedFilter, cancellationToken: cancellationToken).ConfigureAwait(false);

        var query = collection.Find(securedFilter);
        if (sort is not null) query = query.Sort(sort);
        // Skip and Limit are applied before the projection. The projection goes through
        // EnforceProjection, so a denied field in it is merged away.
        var results = await query.Skip((page - 1) * pageSize).Limit(pageSize).Project(EnforceProjection(projection))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return (results, totalCount);
    }

    /// <summary>
    /// Returns matching entities with only the named fields (and <c>_id</c>) loaded. An empty
    /// <paramref name="fields"/> loads whole entities.
    /// </summary>
    public async Task<List<T>> FindWithFieldsAsync<T>(
        FilterDefinition<T> filterDefinition,
        string[] fields,
        SortDefinition<T>? sort = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var query = FindQuery(ApplyReadSecurity(filterDefinition, applyRowLevelSecurity), null);
        if (sort is not null) query = query.Sort(sort);

        if (fields.Length != 0)
        {
            var projection = new BsonDocument();
            foreach (var field in fields)
            {
                // Blank names are dropped. If every name was blank, the query returns whole
                // entities.
                if (!string.IsNullOrWhiteSpace(field))
                {
                    projection[field] = 1;
                }
            }

            if (projection.ElementCount > 0)
            {
                // _id is always included, so loaded entities keep their identity.
                projection["_id"] = 1;
                query = query.Project<T>(EnforceProjection<T, T>(new BsonDocumentProjectionDefinition<T, T>(projection)));
            }
        }

        return await query.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<List<T>> FindWithFieldsAsync<T>(
        Expression<Func<T, bool>> expression,
        string[] fields,
        SortDefinition<T>? sort = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        FindWithFieldsAsync(ToFilter(expression), fields, sort, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Returns the first matching entity with only the named fields loaded, or <c>null</c>.
    /// </summary>
    public async Task<T?> FindOneWithFieldsAsync<T>(
        Expression<Func<T, bool>> expression,
        string[] fields,
        SortDefinition<T>? sort = null,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        var results = await FindWithFieldsAsync(ToFilter(expression), fields, sort, applyRowLevelSecurity, cancellationToken).ConfigureAwait(false);
        return results.Count > 0 ? results[0] : default;
    }

    /// <summary>
    /// Updates an <see cref="EntityBase"/> whose ItemId already exists, under the update permission
    /// filter and with the same guard and stamping as the other updates; inserts anything else
    /// through <see cref="InsertOneAsync{T}"/>. Returns <c>true</c> when it inserted.
    /// </summary>
    public async Task<bool> UpsertAsync<T>(
        T entity,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (entity is EntityBase entityBase && !string.IsNullOrEmpty(entityBase.ItemId))
        {
            // Existence is checked without the row filter: a document the caller may not update
            // must be left alone, not inserted again under the same id.
            var byId = Builders<T>.Filter.Eq("_id", entityBase.ItemId);
            var exists = await GetCollectionCore<T>().Find(byId).Limit(1).AnyAsync(cancellationToken).ConfigureAwait(false);
            if (exists)
            {
                await UpdateOneAsync(byId, BuildUpdateFromEntity(entity), null, applyRowLevelSecurity, cancellationToken)
                    .ConfigureAwait(false);
                return false;
            }
        }

        await InsertOneAsync(entity, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Upserts every entity and returns how many of the upserts reported <c>true</c>.
    /// </summary>
    public async Task<long> UpsertManyAsync<T>(
        IEnumerable<T> entities,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entities);

        long inserted = 0;
        foreach (var entity in entities)
        {
            // Upserts run one at a time in order. A failure stops the loop after the earlier ones
            // have been written.
            if (await UpsertAsync(entity, applyRowLevelSecurity, cancellationToken).ConfigureAwait(false))
            {
                inserted++;
            }
        }
        return inserted;
    }

    /// <summary>
    /// Upserts an <see cref="EntityBase"/> that already has an ItemId; inserts anything else.
    /// </summary>
    public async Task SaveAsync<T>(
        T entity,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // An EntityBase with an ItemId is upserted. Everything else goes through InsertOneAsync
        // and its create check.
        if (entity is EntityBase entityBase && !string.IsNullOrEmpty(entityBase.ItemId))
        {
            await UpsertAsync(entity, applyRowLevelSecurity, cancellationToken).ConfigureAwait(false);
            return;
        }

        await InsertOneAsync(entity, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveManyAsync<T>(
        IEnumerable<T> entities,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entities);

        foreach (var entity in entities)
        {
            await SaveAsync(entity, applyRowLevelSecurity, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the first (or, with <paramref name="many"/>, every) matching entity as deleted.
    /// </summary>
    public Task<long> SoftDeleteAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool many = false,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        SetDeletedFlagAsync(filterDefinition, true, many, applyRowLevelSecurity, cancellationToken);

    public Task<long> SoftDeleteAsync<T>(
        Expression<Func<T, bool>> expression,
        bool many = false,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        SetDeletedFlagAsync(ToFilter(expression), true, many, applyRowLevelSecurity, cancellationToken);

    /// <summary>
    /// Clears the deleted mark of the first (or, with <paramref name="many"/>, every) matching entity.
    /// </summary>
    public Task<long> RestoreAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool many = false,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        SetDeletedFlagAsync(filterDefinition, false, many, applyRowLevelSecurity, cancellationToken);

    public Task<long> RestoreAsync<T>(
        Expression<Func<T, bool>> expression,
        bool many = false,
        bool? applyRowLevelSecurity = null,
        CancellationToken cancellationToken = default) =>
        SetDeletedFlagAsync(ToFilter(expression), false, many, applyRowLevelSecurity, cancellationToken);

    private async Task<long> SetDeletedFlagAsync<T>(
        FilterDefinition<T> filterDefinition,
        bool deleted,
        bool many,
        bool? applyRowLevelSecurity,
        CancellationToken cancellationToken)
    {
        // Types that are not permissioned are refused, because they have no IsMarkedToDelete field
        // to set.
        if (!EntityPermissionFilter.IsPermissionedEntity(typeof(T)))
        {
            throw new InvalidOperationException(
                $"Soft delete needs an {nameof(EntityBase)}: '{typeof(T).Name}' has no IsMarkedToDelete field.");
        }

        // Soft delete and restore both require the Delete permission.
        var filter = ApplySecurity(filterDefinition, EntityPermission.Delete, applyRowLevelSecurity);
        filter = Builders<T>.Filter.And(filter,
            Builders<T>.Filter.Ne(new StringFieldDefinition<T, bool>("IsMarkedToDelete"), deleted));
        // Audit fields are always appended here, whatever StampAuditFieldsOnUpdate is set to.
        var update = _entityStamper.AppendAuditFields(
            Builders<T>.Update.Set(new StringFieldDefinition<T, bool>("IsMarkedToDelete"), deleted));

        var collection = GetCollectionCore<T>();
        var result = many
            ? await collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken).ConfigureAwait(false)
            : await collection.UpdateOneAsync(filter, update, cancellationToken: cancellationToken).ConfigureAwait(false);

        return result.IsAcknowledged ? result.ModifiedCount : 0;
    }
}
