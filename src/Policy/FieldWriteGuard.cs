using System.Collections;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Guards writes against the caller's write mask, and also checks the read mask.
/// </summary>
public class FieldWriteGuard : IFieldWriteGuard
{
    private readonly IFieldSchemaProvider _schemaProvider;
    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<FieldWriteGuard> _logger;

    public FieldWriteGuard(
        IFieldSchemaProvider schemaProvider,
        IOptions<MongoDbRepositoryOptions> options,
        ILogger<FieldWriteGuard> logger)
    {
        _schemaProvider = schemaProvider;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns the update unchanged when nothing is denied or in shadow mode. It throws when the
    /// mode is deny. Otherwise it returns a rebuilt update holding only the changes that passed.
    /// </summary>
    public UpdateDefinition<T> Enforce<T>(
        UpdateDefinition<T> update, in FieldMask writeMask, in FieldMask readMask)
    {
        ArgumentNullException.ThrowIfNull(update);

        // The overwhelmingly common case: a caller with full rights pays nothing, because the
        // definition is not rendered and the schema is not read. Everything after this point is
        // work done only when there is a reason to do it.
        if (writeMask.AllowsAll && readMask.AllowsAll)
        {
            return update;
        }

        FieldSchema schema = _schemaProvider.For(typeof(T));
        // Rendering turns builders and typed expressions into the operator document, which is the
        // only form whose field paths can be read.
        BsonDocument? rendered = Render(update);
        // A pipeline update renders to an array of stages, which names no field paths to check: like
        // an unknown operator, it is carried through and said so.
        if (rendered is null)
        {
            _logger.LogWarning(
                "A pipeline update on {Entity} is not recognised by the field write guard and was not checked.",
                typeof(T).Name);
            return update;
        }

        // Copies, because `in` parameters cannot be captured by the lambda below.
        FieldMask effectiveWriteMask = writeMask;
        FieldMask effectiveReadMask = readMask;

        var denied = new List<string>();
        var stripped = new BsonDocument();
        foreach (BsonElement element in rendered)
        {
            if (!PathKeyedOperators.Contains(element.Name) && element.Name != "$rename")
            {
                // Unknown operator: carry it through and say so. Silently re-writing it, or
                // silently rejecting it, are the two mistakes this class exists to avoid.
                _logger.LogWarning(
                    "Update operator {Operator} on {Entity} is not recognised by the field write guard " +
                    "and was not checked.",
                    element.Name, typeof(T).Name);
                stripped[element.Name] = element.Value;
                continue;
            }

            // An operator whose value is not a document has no field paths to check, so it passes
            // through unchanged.
            if (element.Value is not BsonDocument changes)
            {
                stripped[element.Name] = element.Value;
                continue;
            }

            var kept = new BsonDocument();
            foreach (BsonElement change in changes)
            {
                // `$rename` names its destination in the value, and the destination is the part
                // that matters: renaming an allowed field onto a denied one is a write to the
                // denied one.
                var candidates = new List<string> { FieldPathNormalizer.Normalize(change.Name) };
                if (element.Name == "$rename" && change.Value.IsString)
                {
                    candidates.Add(FieldPathNormalizer.Normalize(change.Value.AsString));
                }

                // A rename is dropped when either end is denied, because removing a value from the
                // source is also a write to it.
                var offending = candidates.Where(path => !IsWritable(schema, path, effectiveWriteMask, effectiveReadMask)).ToList();
                if (offending.Count == 0)
                {
                    kept[change.Name] = change.Value;
                    continue;
                }

                // The whole change is dropped, not only the offending path, so a rename never
                // half-applies.
                denied.AddRange(offending);
            }

            // An operator left with no fields is omitted rather than sent empty.
            if (kept.ElementCount > 0)
            {
                stripped[element.Name] = kept;
            }
        }

        if (denied.Count == 0)
        {
            // The original is returned rather than the rebuilt document, so an update with no
            // denials is sent exactly as given.
            return update;
        }

        return HandleViolation(FieldOperation.Update, denied, stripped, update);
    }

    // A separate method rather than a call to Enforce because there is no update definition at
    // this layer: a populated field the caller may not write is what counts.
    public void EnforceInsert<T>(T entity, in FieldMask writeMask)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (writeMask.AllowsAll)
        {
            return;
        }

        FieldSchema schema = _schemaProvider.For(typeof(T));
        var denied = new List<string>();
        foreach (FieldDescriptor field in schema.Fields)
        {
            // Allowed fields skip the reflection walk entirely.
            if (writeMask.Allows(field.Index))
            {
                continue;
            }

            // Only a populated value is a change; a denied field left at its default is not
            // reported.
            if (IsPopulated(entity, field))
            {
                denied.Add(field.FieldPath);
            }
        }

        if (denied.Count == 0)
        {
            return;
        }

        // Inserts have no strip option. Outside shadow mode a denied populated field always
        // throws, and the write-violation setting is not consulted.
        if (_options.FieldSecurityMode == FieldSecurityMode.Shadow)
        {
            LogShadow<T>(FieldOperation.Insert, denied);
            return;
        }

        throw new FieldSecurityViolationException(typeof(T), FieldOperation.Insert, denied);
    }

    /// <summary>
    /// Enforces a mask against field paths supplied explicitly, for writes whose paths cannot be
    /// read from an update definition. Paths are normalised first; paths that are not part of the
    /// entity's schema are not restricted.
    /// </summary>
    public void EnforceFieldPaths<T>(
        IEnumerable<string> fieldPaths, FieldOperation operation, in FieldMask mask)
    {
        ArgumentNullException.ThrowIfNull(fieldPaths);

        if (mask.AllowsAll)
        {
            return;
        }

        FieldSchema schema = _schemaProvider.For(typeof(T));
        FieldMask effective = mask;

        // Deduplication runs after normalisation, so `Tags.0` and `Tags.1` report `Tags` once.
        List<string> denied = fieldPaths
            .Select(FieldPathNormalizer.Normalize)
            .Where(path => schema.TryGetIndex(path, out int index) && !effective.Allows(index))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (denied.Count == 0)
        {
            return;
        }

        if (_options.FieldSecurityMode == FieldSecurityMode.Shadow)
        {
            LogShadow<T>(operation, denied);
            return;
        }

        throw new FieldSecurityViolationException(typeof(T), operation, denied);
    }

    private UpdateDefinition<T> HandleViolation<T>(
        FieldOperation operation,
        List<string> denied,
        BsonDocument stripped,
        UpdateDefinition<T> original)
    {
        // One path can be denied more than once, for example by `$set` and `$inc` together or as
        // both ends of a rename. It is reported once.
        List<string> distinct = denied.Distinct(StringComparer.Ordinal).ToList();

        // Shadow takes precedence over the write-violation setting: the update runs as the caller
        // wrote it.
        if (_options.FieldSecurityMode == FieldSecurityMode.Shadow)
        {
            LogShadow<T>(operation, distinct);
            return original;
        }

        if (_options.WriteViolation == FieldWriteViolationBehaviour.Throw)
        {
            throw new FieldSecurityViolationException(typeof(T), operation, distinct);
        }

        _logger.LogWarning(
            "{Count} field(s) were stripped from an update on {Entity}: {Fields}",
            distinct.Count, typeof(T).Name, string.Join(", ", distinct));

        // Stripping every field leaves nothing to write. Deny in that case regardless of what
        // was configured, because the alternative is a "modification" that changed no stored
        // value.
        if (stripped.ElementCount == 0)
        {
            throw new FieldSecurityViolationException(typeof(T), operation, distinct);
        }

        // The rebuilt update holds only the changes that passed, plus operators that were never
        // checked.
        return new BsonDocumentUpdateDefinition<T>(stripped);
    }

    private void LogShadow<T>(FieldOperation operation, IReadOnlyCollection<string> denied)
    {
        _logger.LogInformation(
            "[field-security:shadow] {Operation} on {Entity} would have been refused for {Count} field(s): {Fields}",
            operation, typeof(T).Name, denied.Count, string.Join(", ", denied));
    }

    private static bool IsWritable(FieldSchema schema, string path, FieldMask writeMask, FieldMask readMask)
    {
        // A path that is not one of the entity's configured fields is not classified by this
        // entity's policy, so it is not restricted here.
        if (!schema.TryGetIndex(path, out int index))
        {
            return true;
        }

        // Both masks must allow the field, so a field the caller cannot read is not writable even
        // with write rights.
        return writeMask.Allows(index) && readMask.Allows(index);
    }

    private static bool IsPopulated<T>(T entity, FieldDescriptor field)
    {
        // The path is walked by reflection, because a nested field reached through a collection
        // depends on the collection's runtime contents.
        return IsPopulated(entity, field.PropertyPath.Split('.'), 0);
    }

    private static bool IsPopulated(object owner, string[] segments, int index)
    {
        if (owner is null)
        {
            return false;
        }

        // Strings are enumerable over their characters, so they are excluded here and treated as
        // leaf values.
        if (owner is IEnumerable enumerable and not string)
        {
            // Any populated element makes the parent populated: the denied field lives inside one
            // of them, and whether the other elements are populated says nothing about writing.
            foreach (object? element in enumerable)
            {
                if (IsPopulated(element, segments, index))
                {
                    return true;
                }
            }

            return false;
        }

        // The lookup is by exact, case-sensitive name on the runtime type. A property that is
        // absent or write-only counts as unpopulated.
        PropertyInfo? property = owner.GetType().GetProperty(segments[index]);
        if (property is null || !property.CanRead)
        {
            return false;
        }

        object? value = property.GetValue(owner);
        if (value is null)
        {
            return false;
        }

        if (index < segments.Length - 1)
        {
            return IsPopulated(value, segments, index + 1);
        }

        // Only the leaf is tested for emptiness; intermediate segments only need to be non-null.
        return IsValuePopulated(value, property.PropertyType);
    }

    private static bool IsValuePopulated(object value, Type propertyType)
    {
        Type underlying = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // A non-nullable value type has no explicit "unset" state to detect, so it is populated
        // when it differs from its own default.
        if (underlying.IsValueType && Nullable.GetUnderlyingType(propertyType) is null)
        {
            object defaultValue = Activator.CreateInstance(underlying)!;
            return !Equals(value, defaultValue);
        }

        if (value is string text)
        {
            return text.Length > 0;
        }

        if (value is IEnumerable enumerable)
        {
            // A collection with at least one element is populated, and an empty one is not.
            return enumerable.GetEnumerator().MoveNext();
        }

        return true;
    }

    // Operators whose value is a document keyed by field path. Everything they let through is
    // validated; whatever is not in this set is passed through with a warning, because guessing
    // the shape of an unknown operator and rewriting it is how this class would corrupt a write
    // it meant to protect.
    private static readonly HashSet<string> PathKeyedOperators = new(StringComparer.Ordinal)
    {
        "$set",
        "$setOnInsert",
        "$unset",
        "$inc",
        "$mul",
        "$min",
        "$max",
        "$push",
        "$pull",
        "$pullAll",
        "$addToSet",
        "$pop",
        "$bit",
        "$currentDate"
    };

    private static BsonDocument? Render<T>(UpdateDefinition<T> update)
    {
        // `UpdateDefinition<T>` carries no serializer, so the registry default is used.
        IBsonSerializer<T> documentSerializer = BsonSerializer.SerializerRegistry.GetSerializer<T>();
        return update.Render(new RenderArgs<T>(documentSerializer, BsonSerializer.SerializerRegistry)) as BsonDocument;
    }

    UpdateDefinition<TEntity> IFieldWriteGuard.Enforce<TEntity>(
        UpdateDefinition<TEntity> update, in FieldMask writeMask, in FieldMask readMask)
        => Enforce(update, in writeMask, in readMask);

    void IFieldWriteGuard.EnforceInsert<TEntity>(TEntity entity, in FieldMask writeMask)
        => EnforceInsert(entity, in writeMask);

    void IFieldWriteGuard.EnforceFieldPaths<TEntity>(
        IEnumerable<string> fieldPaths, FieldOperation operation, in FieldMask mask)
        => EnforceFieldPaths<TEntity>(fieldPaths, operation, in mask);
}
