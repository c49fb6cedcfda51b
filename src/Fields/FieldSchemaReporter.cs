using Microsoft.Extensions.Logging;

namespace MongoDbRepositories.Fields;

/// <summary>
/// Produces drift reports. Compares each schema field's effective classification (configured, code or
/// inherited) and the configured policy paths against the entity schema. A configured path that no
/// schema path matches is reported, as is a classification that is not registered.
/// </summary>
public class FieldSchemaReporter : IFieldSchemaReporter
{
    private readonly IFieldSchemaProvider _schemaProvider;
    private readonly IEntityTypeDiscovery _entityTypeDiscovery;
    private readonly IFieldClassificationSource _classificationSource;
    private readonly ILogger<FieldSchemaReporter> _logger;

    public FieldSchemaReporter(
        IFieldSchemaProvider schemaProvider,
        IEntityTypeDiscovery entityTypeDiscovery,
        IFieldClassificationSource classificationSource,
        ILogger<FieldSchemaReporter> logger)
    {
        _schemaProvider = schemaProvider;
        _entityTypeDiscovery = entityTypeDiscovery;
        _classificationSource = classificationSource;
        _logger = logger;
    }

    public FieldSchemaDriftReport Report<T>() => Report(typeof(T));

    /// <summary>
    /// Precedence is fixed: a configured classification wins over one declared in code, even when
    /// both are set. Only a field with neither ends up with origin None.
    /// </summary>
    public FieldSchemaDriftReport Report(Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        var schema = _schemaProvider.For(entityType);
        var entityName = schema.EntityName;

        var resolved = new List<ResolvedField>(schema.Count);
        var unclassified = new List<FieldDescriptor>();
        var unregistered = new List<string>();

        foreach (var field in schema.Fields)
        {
            // Looked up by the schema's entity name and the field's own path, so configuration
            // must use exactly these path strings to take effect.
            var effective = _classificationSource.GetClassification(entityName, field.FieldPath);
            string? classification;
            FieldClassificationOrigin origin;
            if (effective != null)
            {
                classification = effective;
                origin = FieldClassificationOrigin.Configuration;
            }
            else if (field.DeclaredClassification != null)
            {
                classification = field.DeclaredClassification;
                // A classification declared in code is tagged Inherited or Code from the
                // descriptor flag; both count as classified.
                origin = field.InheritedClassification
                    ? FieldClassificationOrigin.Inherited
                    : FieldClassificationOrigin.Code;
            }
            else
            {
                classification = null;
                origin = FieldClassificationOrigin.None;
            }

            resolved.Add(new ResolvedField(field, classification, origin));

            // A field with no classification goes only to the unclassified list. The registration
            // check runs for every other origin, so a configured classification that is not
            // registered is reported too.
            if (origin == FieldClassificationOrigin.None)
                unclassified.Add(field);
            else if (classification != null && !FieldClassifications.IsRegistered(classification))
                unregistered.Add(field.FieldPath + " -> " + classification);
        }

        // A configured path that no schema path matches can never apply.
        var orphanPaths = _classificationSource
            .GetConfiguredFieldPaths(entityName)
            .Where(path => !schema.TryGetIndex(path, out _))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        // The timestamp is taken in UTC when the report is built, not when the schema was
        // produced.
        return new FieldSchemaDriftReport(
            entityName,
            schema.Count,
            resolved,
            unclassified,
            orphanPaths,
            schema.TruncatedPaths,
            unregistered,
            DateTime.UtcNow);
    }

    /// <summary>
    /// Each discovered type is reported in turn. An exception from one type ends the whole call and
    /// returns no reports.
    /// </summary>
    public IReadOnlyCollection<FieldSchemaDriftReport> ReportAll() =>
        _entityTypeDiscovery.Discover().Select(Report).ToList();

    public void LogDrift()
    {
        // Reports are all built before any logging starts.
        foreach (var report in ReportAll())
        {
            // Reports without drift are skipped and log nothing.
            if (!report.HasDrift) continue;

            if (report.UnclassifiedFields.Count > 0)
            {
                _logger.LogWarning(
                    "{Entity}: {Unclassified} of {Total} fields have no classification: {Fields}",
                    report.EntityName,
                    report.UnclassifiedFields.Count,
                    report.TotalFields,
                    string.Join(", ", report.UnclassifiedFields.Select(field => field.FieldPath)));
            }

            if (report.ConfiguredPathsNotInSchema.Count > 0)
            {
                _logger.LogWarning(
                    "{Entity}: policy references {Count} field(s) that no longer exist: {Fields}",
                    report.EntityName,
                    report.ConfiguredPathsNotInSchema.Count,
                    string.Join(", ", report.ConfiguredPathsNotInSchema));
            }

            if (report.UnregisteredClassifications.Count > 0)
            {
                _logger.LogWarning(
                    "{Entity}: {Count} field(s) use an unregistered classification: {Fields}",
                    report.EntityName,
                    report.UnregisteredClassifications.Count,
                    string.Join(", ", report.UnregisteredClassifications));
            }

            // Truncated paths are logged as information, not as a warning, like the other three
            // lists.
            if (report.TruncatedPaths.Count > 0)
            {
                _logger.LogInformation(
                    "{Entity}: enumeration stopped at {Count} path(s) due to depth or a type cycle; " +
                    "their children cannot be classified individually: {Paths}",
                    report.EntityName,
                    report.TruncatedPaths.Count,
                    string.Join(", ", report.TruncatedPaths));
            }
        }
    }
}
