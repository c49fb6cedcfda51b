/*
 * Logs, at most once per interval for each entity type, operation and denied-field count, which
 * fields a read would have redacted, without changing the read itself. ReportRead drops masks that
 * deny nothing, asks ShouldReport whether that key's window has passed, and only then resolves
 * denied indexes to stored field paths through the schema. The last-report times are shared by
 * every call on this instance.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

public class FieldSecurityShadowReporter : IFieldSecurityShadowReporter
{
    private readonly IFieldSchemaProvider _schemaProvider;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<FieldSecurityShadowReporter> _logger;

    /// <summary>
    /// Last report time per dimension.
    /// </summary>
    private readonly ConcurrentDictionary<ReportKey, DateTime> _lastReported = new();

    public FieldSecurityShadowReporter(
        IFieldSchemaProvider schemaProvider,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<FieldSecurityShadowReporter> logger)
    {
        _schemaProvider = schemaProvider;
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public void ReportRead(Type entityType, in FieldMask mask)
    {
        if (mask.AllowsAll)
        {
            return;
        }

        var denied = mask.EnumerateDenied().ToList();

        if (denied.Count == 0 || !ShouldReport(entityType, FieldOperation.Read, denied.Count))
        {
            return;
        }

        var schema = _schemaProvider.For(entityType);
        var names = denied.Select(index => schema[index].FieldPath);

        _logger.LogInformation(
            "[field-security:shadow] Read of {Entity} would have redacted {Count} of {Total} field(s): {Fields}",
            entityType.Name, denied.Count, schema.Count, string.Join(", ", names));
    }

    /// <inheritdoc />
    public bool ShouldReport(Type entityType, FieldOperation operation, int deniedCount)
    {
        var key = new ReportKey(entityType, operation, deniedCount);
        var now = DateTime.UtcNow;

        // A key seen for the first time starts at DateTime.MinValue, so its first call passes the
        // interval check for any ordinary interval.
        var last = _lastReported.GetOrAdd(key, DateTime.MinValue);

        if (now - last < _options.ShadowLogInterval)
        {
            return false;
        }

        // TryUpdate succeeds only if the stored time is still the one read above, so when two
        // threads pass the check together just one returns true and logs.
        return _lastReported.TryUpdate(key, now, last);
    }

    /// <summary>
    /// The dimensions a report is deduplicated by.
    /// </summary>
    private readonly record struct ReportKey(Type EntityType, FieldOperation Operation, int DeniedCount);
}
