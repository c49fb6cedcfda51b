namespace MongoDbRepositories.Fields;

/// <summary>
/// One field of a canonicalized entity, in its stable bit position.
/// </summary>
/// <param name="Index">
/// The field's bit position within the owning <see cref="FieldSchema"/>. Stable for the
/// lifetime of that schema, which is in turn stable for the lifetime of the process, because
/// the schema is built once and cached per entity type.
/// </param>
/// <param name="FieldPath">The dotted, JSON-aligned path of the leaf field.</param>
/// <param name="PropertyPath">
/// The dotted path of the underlying CLR properties, which is what the classification
/// override dictionaries are keyed by.
/// </param>
/// <param name="MemberType">The CLR type of the leaf member.</param>
/// <param name="DeclaredClassification">
/// The classification resolved directly off the leaf member, or <c>null</c> if the member
/// declares none. A null value here is NOT the same as "unclassified": it means the
/// classification may be inherited from an enclosing object type.
/// </param>
/// <param name="AlwaysReadable">
/// True only for the entity identifier (<c>_id</c>), which must survive even the record-denial
/// projection.
/// </param>
/// <param name="InheritedClassification">
/// True when the leaf, and at least one enclosing complex object, declared <b>conflicting</b>
/// classifications and this field therefore fell back to the strictest of them. Surfaced so
/// diagnostics can report every instance of the conflict rule firing.
/// </param>
public sealed record FieldDescriptor(
    int Index,
    string FieldPath,
    string PropertyPath,
    Type MemberType,
    string? DeclaredClassification,
    bool AlwaysReadable,
    bool InheritedClassification);

/// <summary>
/// The complete, enumerated canonical field model for one entity type.
/// </summary>
/// <remarks>
/// <para>
/// Instances are immutable, built once per entity type by <see cref="FieldSchemaProvider"/>,
/// and cached for the lifetime of the process. A schema deliberately contains no per-request
/// state: visibility is decided while masks are being combined, not baked into the schema,
/// because the schema cache is shared across every caller.
/// </para>
/// </remarks>
public sealed class FieldSchema
{
    /// <summary>
    /// Two indexes over the same fields: JSON paths serve callers, CLR property paths serve the
    /// classification dictionaries.
    /// </summary>
    private readonly Dictionary<string, int> _indexByFieldPath;
    private readonly Dictionary<string, int> _indexByPropertyPath;

    internal FieldSchema(Type entityType, IReadOnlyList<FieldDescriptor> fields,
        IReadOnlyCollection<string> truncatedPaths)
    {
        EntityType = entityType;
        // Only the simple name is kept, so two entity types sharing a name in different namespaces
        // get the same EntityName.
        EntityName = entityType.Name;
        Fields = fields;
        TruncatedPaths = truncatedPaths;

        _indexByFieldPath = new Dictionary<string, int>(fields.Count, StringComparer.Ordinal);
        _indexByPropertyPath = new Dictionary<string, int>(fields.Count, StringComparer.Ordinal);
        // Assigning by indexer means a repeated path makes the later field win rather than
        // throwing, leaving the earlier field unreachable by lookup.
        foreach (var field in fields)
        {
            _indexByFieldPath[field.FieldPath] = field.Index;
            _indexByPropertyPath[field.PropertyPath] = field.Index;
        }
    }

    /// <summary>The entity type this schema describes.</summary>
    public Type EntityType { get; }

    /// <summary>The entity's simple name.</summary>
    public string EntityName { get; }

    /// <summary>Every enumerated leaf field, in ascending <see cref="FieldDescriptor.Index"/> order.</summary>
    public IReadOnlyList<FieldDescriptor> Fields { get; }

    /// <summary>The number of leaf fields; the <see cref="FieldMask.Arity"/> of every mask against this schema.</summary>
    public int Count => Fields.Count;

    /// <summary>
    /// Field paths that were reached through a recursive complex type and therefore not
    /// expanded further.
    /// </summary>
    public IReadOnlyCollection<string> TruncatedPaths { get; }

    /// <summary>Returns the descriptor at <paramref name="index"/>.</summary>
    public FieldDescriptor this[int index] => Fields[index];

    /// <summary>Looks up the index of a leaf field by its dotted JSON field path.</summary>
    public bool TryGetIndex(string? fieldPath, out int index)
    {
        // A null path reports not-found with index -1 instead of letting the dictionary throw.
        if (fieldPath is null)
        {
            index = -1;
            return false;
        }
        return _indexByFieldPath.TryGetValue(fieldPath, out index);
    }

    /// <summary>Looks up the index of a leaf field by its dotted CLR property path.</summary>
    public bool TryGetIndexByPropertyPath(string? propertyPath, out int index)
    {
        // Same null handling as TryGetIndex, applied to property paths.
        if (propertyPath is null)
        {
            index = -1;
            return false;
        }
        return _indexByPropertyPath.TryGetValue(propertyPath, out index);
    }

    /// <summary>Looks up a leaf field by its dotted JSON field path, or <c>null</c>.</summary>
    public FieldDescriptor? Find(string? fieldPath) =>
        TryGetIndex(fieldPath, out var index) ? Fields[index] : null;
}
