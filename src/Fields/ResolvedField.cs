namespace MongoDbRepositories.Fields;

/// <summary>
/// One field of an entity with its classification RESOLVED — the unit a field query and
/// the conformance report both see, never the raw descriptor with the lookup left to the
/// caller.
/// </summary>
/// <param name="Field">The structural truth (number, bson path, type, attribute flags).</param>
/// <param name="Classification">
/// The resolved classification, or null — null is not swallowed here, it flows into
/// <see cref="FieldSchemaDriftReport.UnclassifiedFields"/> so the gap is loud.
/// </param>
/// <param name="Origin">Which layer produced <paramref name="Classification"/>.</param>
public sealed record ResolvedField(
    FieldDescriptor Field,
    string? Classification,
    FieldClassificationOrigin Origin);
