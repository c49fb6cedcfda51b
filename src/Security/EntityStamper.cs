using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.PDS.Entity;
using MongoDB.Driver;

namespace MongoDbRepositories.Security;

/// <summary>
/// Stamps ownership and permission fields onto entities before insert, and last-updated
/// audit fields onto updates.
/// </summary>
public class EntityStamper : IEntityStamper
{
    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<EntityStamper> _logger;
    private readonly IEntityDefaultPermissionSettingsProvider? _settingsProvider;

    private readonly IRowLevelSecurityHandler? _rowLevelSecurityHandler;

    public EntityStamper(
        ISecurityContextProvider securityContextProvider,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<EntityStamper> logger,
        IEntityDefaultPermissionSettingsProvider? settingsProvider = null,
        IRowLevelSecurityHandler? rowLevelSecurityHandler = null)
    {
        _securityContextProvider = securityContextProvider;
        _options = options.Value;
        _logger = logger;
        _settingsProvider = settingsProvider;
        _rowLevelSecurityHandler = rowLevelSecurityHandler;
    }

    public void StampForInsert(EntityBase entity)
    {
        // Sync-over-async, kept only for callers that cannot await. GetAwaiter().GetResult()
        // rather than .Result for the exception-propagation behaviour — .Result would wrap a
        // faulted task in an AggregateException.
        var resolution = StampForInsertAsync(entity, default);
        // A task that has already completed successfully is not blocked on, so the synchronous
        // path costs nothing when the settings come from cache.
        if (!resolution.IsCompletedSuccessfully)
        {
            resolution.AsTask().GetAwaiter().GetResult();
        }
    }

    public async ValueTask StampForInsertAsync(EntityBase entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // There is no catch here, unlike on update, so an unreadable context fails the insert.
        var context = _securityContextProvider.GetSecurityContext();
        var now = DateTime.UtcNow;

        // An ItemId the caller supplied is kept; only a null or empty one gets a fresh GUID.
        if (string.IsNullOrEmpty(entity.ItemId))
        {
            entity.ItemId = Guid.NewGuid().ToString();
        }

        // Tenant and creator always come from the context and overwrite whatever the caller set.
        // CreateDate and LastUpdateDate are kept unless still at their default value.
        entity.TenantId = context.TenantId;
        entity.CreatedBy = context.UserId;
        entity.LastUpdatedBy = context.UserId;

        if (entity.CreateDate == DateTime.MinValue) entity.CreateDate = now;
        if (entity.LastUpdateDate == DateTime.MinValue) entity.LastUpdateDate = now;
        if (string.IsNullOrEmpty(entity.Language)) entity.Language = context.Language;

        // Unsecured entities carry no permission fields by design, so seeding defaults
        // or creator ownership onto them would be stamping a field that nothing reads.
        if (_options.IsUnsecured(entity.GetType()))
        {
            return;
        }

        await ResolvePermissionsAsync(entity, context.TenantId, context.UserId, cancellationToken)
            .ConfigureAwait(false);
    }

    public UpdateDefinition<T> AppendAuditFields<T>(UpdateDefinition<T> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        // The audit fields live on the row-level-security base; unsecured types have neither,
        // and naming them here would reject the update outright rather than leave them untouched.
        if (!EntityPermissionFilter.IsPermissionedEntity(typeof(T)))
        {
            return update;
        }

        string? userId = null;
        try
        {
            userId = _securityContextProvider.GetSecurityContext().UserId;
        }
        catch (Exception e)
        {
            // An update still has to leave a last-updated timestamp, so an unreadable
            // context is tolerable here where it is not on insert. One per write, so
            // this is not hot-path traffic.
            _logger.LogWarning(
                e,
                "Security context could not be read while stamping update audit fields for {Entity}. LastUpdatedBy is left unchanged.",
                typeof(T).Name);
        }

        var builder = Builders<T>.Update;
        var combined = builder.Combine(
            update,
            builder.Set(nameof(EntityBase.LastUpdateDate), DateTime.UtcNow));

        // With no readable user id, only the timestamp is set, and the stored LastUpdatedBy keeps
        // its earlier value.
        return string.IsNullOrEmpty(userId)
            ? combined
            : builder.Combine(combined, builder.Set(nameof(EntityBase.LastUpdatedBy), userId));
    }

    private async ValueTask ResolvePermissionsAsync(
        EntityBase entity,
        string tenantId,
        string? userId,
        CancellationToken cancellationToken)
    {
        // Normalise null lists so the filter and the update/delete recheck never have to
        // distinguish "not supplied" from "supplied empty".
        entity.RolesAllowedToWrite ??= [];
        entity.IdsAllowedToWrite ??= [];
        entity.RolesAllowedToRead ??= [];
        entity.RolesAllowedToUpdate ??= [];
        entity.RolesAllowedToDelete ??= [];
        entity.IdsAllowedToRead ??= [];
        entity.IdsAllowedToUpdate ??= [];
        entity.IdsAllowedToDelete ??= [];

        // True if any one of the three lists is empty; a single missing list is enough to load the
        // settings.
        var roleTargetsAbsent = entity.RolesAllowedToRead.Length == 0
            || entity.RolesAllowedToUpdate.Length == 0
            || entity.RolesAllowedToDelete.Length == 0;
        var idTargetsAbsent = entity.IdsAllowedToRead.Length == 0
            || entity.IdsAllowedToUpdate.Length == 0
            || entity.IdsAllowedToDelete.Length == 0;

        // Fetching read/update/delete lists is comparatively costly — skip it when the
        // caller has already supplied them in full.
        if (!roleTargetsAbsent && !idTargetsAbsent)
        {
            return;
        }

        var settings = _settingsProvider is null
            ? null
            : await _settingsProvider.GetAsync(tenantId, entity.GetType().Name, cancellationToken)
                .ConfigureAwait(false);

        if (settings is not null)
        {
            // Each list is filled only while it is still empty, so a list the caller supplied
            // always wins over the settings.
            entity.RolesAllowedToRead = Fill(entity.RolesAllowedToRead, settings.RolesAllowedToRead, Roles);
            entity.RolesAllowedToUpdate = Fill(entity.RolesAllowedToUpdate, settings.RolesAllowedToUpdate, Roles);
            entity.RolesAllowedToDelete = Fill(entity.RolesAllowedToDelete, settings.RolesAllowedToDelete, Roles);
            entity.IdsAllowedToRead = Fill(entity.IdsAllowedToRead, settings.IdsAllowedToRead, Ids);
            entity.IdsAllowedToUpdate = Fill(entity.IdsAllowedToUpdate, settings.IdsAllowedToUpdate, Ids);
            entity.IdsAllowedToDelete = Fill(entity.IdsAllowedToDelete, settings.IdsAllowedToDelete, Ids);
        }

        // Last resort, and deliberately last: when nothing else grants access, the creator
        // gets read, update and delete.
        if (_options.SeedCreatorPermissionsOnInsert
            && !string.IsNullOrEmpty(userId)
            && NothingGrantsAccess(entity))
        {
            entity.IdsAllowedToRead = [userId];
            entity.IdsAllowedToUpdate = [userId];
            entity.IdsAllowedToDelete = [userId];
        }
    }

    /// <summary>
    /// True when no read/update/delete permission list grants anything, which is the only
    /// case where the creator fallback is allowed to apply.
    /// </summary>
    private static bool NothingGrantsAccess(EntityBase entity)
    {
        return entity.RolesAllowedToRead.Length == 0
            && entity.RolesAllowedToUpdate.Length == 0
            && entity.RolesAllowedToDelete.Length == 0
            && entity.IdsAllowedToRead.Length == 0
            && entity.IdsAllowedToUpdate.Length == 0
            && entity.IdsAllowedToDelete.Length == 0;
    }

    private string[] Roles(string[] values)
    {
        return _rowLevelSecurityHandler is null
            ? values
            : _rowLevelSecurityHandler.GetInterprettedRoles(values);
    }

    private string[] Ids(string[] values)
    {
        return _rowLevelSecurityHandler is null
            ? values
            : _rowLevelSecurityHandler.GetInterprettedIds(values);
    }

    private static string[] Fill(string[] current, string[]? fromSettings, Func<string[], string[]> resolve)
    {
        // An empty or null settings list leaves the current list untouched, which is also empty at
        // this point.
        if (current.Length > 0 || fromSettings is not { Length: > 0 })
        {
            return current;
        }

        // Settings values are interpreted by the row-level security handler, when one is
        // registered, before being stored on the entity.
        var resolved = resolve(fromSettings);
        // A handler that returns null or an empty array leaves the field empty.
        return resolved is { Length: > 0 } ? [.. resolved] : [];
    }
}
