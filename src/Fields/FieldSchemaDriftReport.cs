namespace MongoDbRepositories.Fields;

/// <summary>
/// The conformance artifact for one entity: the numbered field list, every field resolved
/// against configuration, and the ways a permission set silently goes wrong —
/// fields nobody classified, configured paths that point at nothing, classifications no
/// field set registered, and truncated paths kept for audit.
/// </summary>
/// <param name="ConfiguredPathsNotInSchema">
/// Fail-loud here, fail-silent everywhere in RLS. A stored value that names no declared field
/// denies nothing at runtime and looks configured — this is the only place it surfaces.
/// </param>
/// <param name="UnregisteredClassifications">
/// Classifications present in stored values that no shipped field set registered.
/// Non-empty means the classification column has gone stale against the shipped catalog.
/// </param>
public sealed record FieldSchemaDriftReport(
    string EntityName,
    int TotalFields,
    IReadOnlyList<ResolvedField> Fields,
    IReadOnlyList<FieldDescriptor> UnclassifiedFields,
    IReadOnlyList<string> ConfiguredPathsNotInSchema,
    IReadOnlyCollection<string> TruncatedPaths,
    IReadOnlyList<string> UnregisteredClassifications,
    DateTime GeneratedAt)
{
    /// <summary>Anything that should stop a merge — fields never classified, config
    /// pointing at paths that no longer exist, or unregistered classifications.</summary>
    public bool HasDrift => UnclassifiedFields.Count > 0
                            || ConfiguredPathsNotInSchema.Count > 0
                            || UnregisteredClassifications.Count > 0;
}
