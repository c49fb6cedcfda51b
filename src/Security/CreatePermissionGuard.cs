using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace MongoDbRepositories.Security;

/// <summary>
/// The production enforcement of create permission. Registered as its own singleton rather
/// than folded into <see cref="EntityStamper"/> — the stamper's public methods include
/// sync-over-async wrappers, and burying an awaited database call inside one is avoided.
/// </summary>
public sealed class CreatePermissionGuard : ICreatePermissionGuard
{
    // The settings collection named in the messages returned to the caller.
    private const string SettingsCollection = "EntityDefaultPermissionSettingss";

    private readonly ISecurityContextProvider _securityContextProvider;
    private readonly IEntityDefaultPermissionSettingsProvider _settingsProvider;
    private readonly ICreatePermissionEvaluator _evaluator;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<CreatePermissionGuard> _logger;

    public CreatePermissionGuard(
        ISecurityContextProvider securityContextProvider,
        IEntityDefaultPermissionSettingsProvider settingsProvider,
        ICreatePermissionEvaluator evaluator,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<CreatePermissionGuard> logger)
    {
        _securityContextProvider = securityContextProvider;
        _settingsProvider = settingsProvider;
        _evaluator = evaluator;
        _options = options.Value;
        _logger = logger;
    }

    public async ValueTask EnsureCanCreateAsync(
        Type entityType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        // Disabled mode, types outside EntityBase and unsecured types skip the check entirely,
        // with no settings read.
        if (_options.CreatePermission == CreatePermissionMode.Off ||
            !EntityPermissionFilter.IsPermissionedEntity(entityType) ||
            _options.IsUnsecured(entityType))
        {
            return;
        }

        var entityName = entityType.Name;

        // Shadow mode runs the same evaluation but only logs what enforcement would refuse; the
        // create always proceeds.
        if (_options.CreatePermission == CreatePermissionMode.Shadow)
        {
            try
            {
                var reason = await EvaluateAsync(entityName, cancellationToken).ConfigureAwait(false);

                if (reason is not null)
                {
                    _logger.LogWarning("[create-permission:shadow] Would refuse create of {Entity}: {Reason}", entityName, reason);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Shadow mode gathers evidence and must never become an outage. Exception
                // type only — logging `e` would serialise the exception object, whose ToString()
                // may carry the failed read's details and any settings value embedded in it.
                _logger.LogWarning(
                    "[create-permission:shadow] Evaluation for {Entity} failed and was skipped. ErrorType: {ErrorType}",
                    entityName,
                    e.GetType().Name);
            }

            return;
        }

        // Enforced mode turns every refusal reason, including a missing settings document and a
        // misconfiguration, into an exception that stops the create.
        var enforcedReason = await EvaluateAsync(entityName, cancellationToken).ConfigureAwait(false);
        if (enforcedReason is not null)
        {
            throw new InvalidOperationException(enforcedReason);
        }
    }

    /// <returns>The outcome to act on, or <c>null</c> when the create should be allowed.</returns>
    private async ValueTask<string?> EvaluateAsync(string entityName, CancellationToken cancellationToken)
    {
        IReadOnlyCollection<string> roles;
        string? userId;
        string tenantId;
        try
        {
            var context = _securityContextProvider.GetSecurityContext();
            tenantId = context.TenantId;
            // The roles are copied into an array once, so both evaluations below see the same
            // snapshot.
            roles = context.Roles?.ToArray() ?? [];
            userId = context.UserId;
        }
        catch (Exception e)
        {
            // The exception is the cause, not incidental state. Evaluating against an assumed
            // context — and "no context" is the probable shape of exactly this failure —
            // could permit a create that should have been refused.
            throw new InvalidOperationException(
                $"Create permission for entity = {entityName} could not be checked because the security context could not be read.", e);
        }

        // First pass with no settings lists, so a caller holding a system role is allowed without
        // reading the settings document.
        var systemRoleDecision = _evaluator.Evaluate(
            entityName,
            rolesAllowedToWrite: null,
            idsAllowedToWrite: null,
            roles,
            userId);
        if (systemRoleDecision.Outcome == CreatePermissionOutcome.Allowed)
        {
            return null;
        }

        // Reached only for callers without a system role; the read may hit the provider's
        // per-tenant cache.
        var settings = await _settingsProvider.GetAsync(tenantId, entityName, cancellationToken)
            .ConfigureAwait(false);
        // A null result also covers a host with no settings repository registered, so enforced
        // mode then refuses every create by a non-system caller.
        if (settings is null)
        {
            return
                $"Row level security setting is missing for entity = {entityName}. " +
                $"Please check your tenant's {SettingsCollection} document";
        }

        var decision = _evaluator.Evaluate(
            entityName,
            settings.RolesAllowedToWrite,
            settings.IdsAllowedToWrite,
            roles,
            userId);

        // Any outcome other than Allowed or ConfigurationError, including Denied, falls to the
        // generic refusal message.
        return decision.Outcome switch
        {
            CreatePermissionOutcome.Allowed => null,

            CreatePermissionOutcome.ConfigurationError =>
                $"{decision.Reason} Please check your tenant's {SettingsCollection} document",

            _ =>
                $"The caller is not permitted to create entity = {entityName}. " +
                $"Create permission is granted by RolesAllowedToWrite and IdsAllowedToWrite in your tenant's {SettingsCollection} document",
        };
    }
}
