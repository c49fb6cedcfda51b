using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Microsoft.Extensions.Options;

namespace MongoDbRepositories.Fields;

/// <summary>
/// Derives — once per entity type, then caches — the ordered, numbered flat field list.
///
/// The number is the POSITION in the sorted path list, never a counter assigned while
/// walking: the same type can be reached along several paths, and a walk-order number
/// would make roles unreadable against the yaml across branches.
/// </summary>
public class FieldSchemaProvider : IFieldSchemaProvider
{
    private readonly MongoDbRepositoryOptions _options;
    private readonly ConcurrentDictionary<Type, FieldSchema> _schemas = new();

    public FieldSchemaProvider(IOptions<MongoDbRepositoryOptions> options)
    {
        _options = options.Value;
    }

    public FieldSchema For<T>() => For(typeof(T));

    public FieldSchema For(Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);
        // GetOrAdd may run Build more than once when callers race on a new type; only one result
        // is kept, so Build must stay free of side effects.
        return _schemas.GetOrAdd(entityType, Build);
    }

    private FieldSchema Build(Type entityType)
    {
        var pending = new List<PendingField>();
        var truncated = new List<string>();

        Walk(entityType, bsonPrefix: null, propertyPrefix: null,
             inheritedClassification: null, depth: 0,
             ancestry: new HashSet<Type> { entityType },
             sink: pending, truncated: truncated);

        // Path lexical, NOT map order and NOT insertion order. Positions are 0-based.
        var descriptors = pending
            .OrderBy(field => field.FieldPath, StringComparer.Ordinal)
            .Select((field, index) => new FieldDescriptor(
                Index: index,
                FieldPath: field.FieldPath,
                PropertyPath: field.PropertyPath,
                MemberType: field.MemberType,
                DeclaredClassification: field.Classification,
                AlwaysReadable: field.AlwaysReadable,
                InheritedClassification: field.Inherited))
            .ToList();

        return new FieldSchema(entityType, descriptors, truncated);
    }

    private void Walk(
        Type type,
        string? bsonPrefix,
        string? propertyPrefix,
        string? inheritedClassification,
        int depth,
        HashSet<Type> ancestry,
        List<PendingField> sink,
        List<string> truncated)
    {
        // The bson map carries the serialized element names AND the declared attributes, so
        // the walk works off what the provider persists — duplicating attribute discovery
        // would let it disagree with the serializer.
        BsonClassMap map;
        // LookupClassMap can throw for types it cannot map, and every such failure is treated as
        // having no shape.
        try
        {
            map = BsonClassMap.LookupClassMap(type);
        }
        catch (Exception)
        {
            // A type with no class map of its own leaves no document shape behind.
            return;
        }

        foreach (var member in map.AllMemberMaps)
        {
            var fieldPath = Combine(bsonPrefix, member.ElementName);
            var propertyPath = Combine(propertyPrefix, member.MemberName);

            var declared = ResolveDeclaredClassification(member.MemberInfo, propertyPath);
            // An attribute or base default on this member replaces the parent's classification for
            // it and for everything beneath it; a field is marked inherited only when it took the
            // parent's value.
            var effective = declared ?? inheritedClassification;
            var isInherited = declared is null && inheritedClassification is not null;

            var memberType = Unwrap(member.MemberType);

            // A collection's value type is what recursion descends into. `string` and every
            // leaf are terminal. Dictionaries are terminal too — the provider serializes them
            // whole and the walk has no key model of its own.
            var elementType = GetEnumerableElementType(memberType) ?? memberType;
            var leaf = IsLeafType(elementType);

            // The cap counts the member's own level: with MaxFieldDepth 3, members at depth 0 and
            // 1 may expand, while a member at depth 2 is recorded as truncated because its
            // children would sit at depth 3.
            if (!leaf && depth + 1 >= _options.MaxFieldDepth)
            {
                // Depth cap reached — record the path as truncated and stop descending.
                truncated.Add(fieldPath);
                leaf = true;
            }

            // A type already on the current chain would recurse without end, so it is recorded and
            // stored as a leaf, which is why a cycle also lands in the truncated list.
            if (!leaf && ancestry.Contains(elementType))
            {
                // Recursive type (cycle) — record it, keep walking.
                truncated.Add(fieldPath);
                leaf = true;
            }

            if (leaf)
            {
                // The stored type is the declared one, before nullable unwrapping and element
                // extraction, so `int?` and `List<Address>` are kept as written.
                sink.Add(new PendingField(fieldPath, propertyPath, member.MemberType, effective,
                    IsAlwaysReadable(propertyPath), isInherited));
                continue;
            }

            // Any growth of the sink past this count was added by the nested walk, so an equal
            // count means the child type yielded no fields of its own.
            var childStart = sink.Count;
            // Ancestry holds only the current chain of types, so it is removed again after the
            // call; a sibling branch may then expand the same type without that counting as a
            // cycle.
            ancestry.Add(elementType);
            Walk(elementType, fieldPath, propertyPath, effective, depth + 1, ancestry, sink, truncated);
            ancestry.Remove(elementType);

            if (sink.Count == childStart)
            {
                // Nothing expanded underneath — degrade to an opaque leaf at the parent path.
                sink.Add(new PendingField(fieldPath, propertyPath, member.MemberType, effective,
                    IsAlwaysReadable(propertyPath), isInherited));
            }
        }
    }

    // Declared beats default — an attribute on the member is the entity's own statement.
    private static string? ResolveDeclaredClassification(MemberInfo? member, string propertyPath)
    {
        var declared = member?.GetCustomAttribute<FieldClassificationAttribute>();
        if (declared is not null)
        {
            return declared.Classification;
        }

        return EntityBaseFieldDefaults.Classifications.TryGetValue(propertyPath, out var baseDefault)
            ? baseDefault
            : null;
    }

    private bool IsAlwaysReadable(string propertyPath)
        => EntityBaseFieldDefaults.AlwaysReadable.Contains(propertyPath)
           || _options.AlwaysReadableProperties.Contains(propertyPath);

    private static string Combine(string? prefix, string name)
        => string.IsNullOrEmpty(prefix) ? name : $"{prefix}.{name}";

    private static Type Unwrap(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    private static Type? GetEnumerableElementType(Type type)
    {
        if (type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type))
        {
            return null;
        }

        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(Dictionary<,>) || definition == typeof(IDictionary<,>)
                || definition == typeof(IReadOnlyDictionary<,>))
            {
                return null;
            }
        }

        // This catches non-generic maps and dictionary types not matched above, such as
        // SortedDictionary, before the generic IEnumerable check would treat them as sequences of
        // key-value pairs.
        if (typeof(IDictionary).IsAssignableFrom(type))
        {
            return null;
        }

        if (type.IsArray)
        {
            return Unwrap(type.GetElementType()!);
        }

        var enumerable = type.GetInterfaces()
            .Concat(new[] { type })
            .FirstOrDefault(candidate =>
                candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        // Generic arguments are unwrapped too, so `List<int?>` yields int and counts as a leaf
        // collection.
        return enumerable is null ? null : Unwrap(enumerable.GetGenericArguments()[0]);
    }

    // Terminal: stored as an opaque value — tenancy never reads inside it.
    private static bool IsLeafType(Type type)
    {
        if (type.IsPrimitive || type.IsEnum)
        {
            return true;
        }

        if (type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
            || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid)
            || type == typeof(Uri) || type == typeof(object) || type == typeof(byte[]))
        {
            return true;
        }

        if (typeof(BsonValue).IsAssignableFrom(type) || type == typeof(ObjectId))
        {
            return true;
        }

        var element = GetEnumerableElementType(type);
        if (element is not null)
        {
            // A collection is terminal only when its elements are, so `int[][]` is a leaf while
            // `List<Address>` is not.
            return IsLeafType(element);
        }

        // Anything enumerable not resolved above (a dictionary, a raw IEnumerable) serializes
        // whole — unreadable partially, so it is never descended.
        return typeof(IEnumerable).IsAssignableFrom(type);
    }

    private readonly record struct PendingField(
        string FieldPath,
        string PropertyPath,
        Type MemberType,
        string? Classification,
        bool AlwaysReadable,
        bool Inherited);
}
