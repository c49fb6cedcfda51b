using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Turns a caller's FieldMask into MongoDB projections: builds read projections that hide denied
/// fields, narrows path-keyed caller projections, and refuses computed projections or lambdas that
/// read a denied field.
/// </summary>
public class FieldProjectionBuilder : IFieldProjectionBuilder
{
    private readonly IFieldSchemaProvider _schemaProvider;

    public FieldProjectionBuilder(IFieldSchemaProvider schemaProvider)
    {
        _schemaProvider = schemaProvider;
    }

    /// <inheritdoc />
    public ProjectionDefinition<T>? ForRead<T>(Type entityType, in FieldMask mask)
    {
        var projection = BuildReadProjection(entityType, in mask);

        return projection is null ? null : new BsonDocumentProjectionDefinition<T>(projection);
    }

    /// <inheritdoc />
    public BsonDocument? BuildReadProjection(Type entityType, in FieldMask mask)
    {
        if (mask.AllowsAll)
        {
            return null;
        }

        var schema = _schemaProvider.For(entityType);
        var denied = mask.EnumerateDenied().ToList();

        var projection = new BsonDocument();

        // Picks the shorter spelling: exclude the denied paths when they are no more than the
        // allowed ones, else include the allowed ones. With 3 denied of 20 fields, three
        // exclusions are written instead of seventeen inclusions.
        if (denied.Count <= mask.AllowedCount)
        {
            foreach (var index in denied)
            {
                projection[schema[index].FieldPath] = 0;
            }

            // An empty exclusion document means nothing is hidden, so null is returned to mean "no
            // projection" rather than an empty document.
            return projection.ElementCount == 0 ? null : projection;
        }

        foreach (var index in mask.EnumerateAllowed())
        {
            projection[schema[index].FieldPath] = 1;
        }

        // An inclusion projection returns _id by default anyway; writing it explicitly keeps the
        // key present and the document non-empty even when no field is allowed.
        if (!projection.Contains("_id"))
        {
            projection["_id"] = 1;
        }

        return projection;
    }

    /// <inheritdoc />
    public ProjectionDefinition<T> Merge<T>(
        Type entityType,
        ProjectionDefinition<T>? callerProjection,
        in FieldMask mask)
    {
        if (callerProjection is null)
        {
            // The null-forgiving operator is needed because ForRead returns null when nothing is
            // denied, so the caller then gets null back despite the non-nullable return type.
            return ForRead<T>(entityType, in mask)!;
        }

        if (mask.AllowsAll)
        {
            return callerProjection;
        }

        var schema = _schemaProvider.For(entityType);
        var caller = Render(callerProjection);

        // Only projections whose values are plain 0/1 or booleans can be narrowed; anything
        // computed is checked for denied references and then passed through unchanged or refused.
        if (!IsPathKeyed(caller))
        {
            VerifyReferences(entityType, caller, schema, in mask);
            return callerProjection;
        }

        return new BsonDocumentProjectionDefinition<T>(
            MergePathKeyed(caller, DeniedPaths(schema, in mask)));
    }

    /// <inheritdoc />
    public ProjectionDefinition<T, TResult> Merge<T, TResult>(
        Type entityType,
        ProjectionDefinition<T, TResult> callerProjection,
        in FieldMask mask)
    {
        ArgumentNullException.ThrowIfNull(callerProjection);

        if (mask.AllowsAll)
        {
            return callerProjection;
        }

        var schema = _schemaProvider.For(entityType);
        // Rendering with the global serializer registry yields the projection document and the
        // result serializer, and that serializer is reused so the narrowed projection still
        // deserializes to TResult.
        var rendered = callerProjection.Render(new RenderArgs<T>(
            BsonSerializer.SerializerRegistry.GetSerializer<T>(),
            BsonSerializer.SerializerRegistry));

        if (!IsPathKeyed(rendered.Document))
        {
            VerifyReferences(entityType, rendered.Document, schema, in mask);
            return callerProjection;
        }

        return new BsonDocumentProjectionDefinition<T, TResult>(
            MergePathKeyed(rendered.Document, DeniedPaths(schema, in mask)),
            rendered.ProjectionSerializer);
    }

    /// <summary>
    /// The paths the caller may not have, as rendered document paths - the same paths the projection's
    /// exclusions are written against.
    /// </summary>
    private static HashSet<string> DeniedPaths(FieldSchema schema, in FieldMask mask)
    {
        return mask.EnumerateDenied()
            .Select(index => schema[index].FieldPath)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Overlaps a path-keyed projection with the caller's allow-set.
    /// </summary>
    /// <remarks>
    /// The result must contain nothing the mask denies, so every path the caller named that the mask denies leaves. A
    /// denied path the caller did <b>not</b> name has nothing to merge with and is emitted as an exclusion.
    /// <para>
    /// The two cases leave by different routes on purpose. An inclusion is overlapped by removing what it named -
    /// the result is a subset of what was asked for, never its shape changed - whereas an exclusion that survived
    /// alongside a caller inclusion would be rejected by the server, so the denial is spelled as the inclusions that
    /// were kept.
    /// </para>
    /// </remarks>
    private static BsonDocument MergePathKeyed(
        BsonDocument rendered,
        HashSet<string> deniedPaths)
    {
        var merged = new BsonDocument();

        if (IsInclusion(rendered))
        {
            foreach (var element in rendered)
            {
                // _id is kept even when the mask denies it, because dropping it from an inclusion
                // would not hide it; the server returns _id unless it is excluded.
                if (element.Name == "_id" || !TouchesDenied(element.Name, deniedPaths))
                {
                    merged[element.Name] = element.Value;
                }
            }

            // If every inclusion the caller named was denied, an empty document would mean "return
            // everything", and a lone _id: 0 every field but _id, so only _id is requested instead.
            if (merged.Names.All(name => name == "_id"))
            {
                merged["_id"] = 1;
            }

            return merged;
        }

        // The caller's projection is an exclusion here, so adding further exclusions for each
        // denied path keeps it a valid exclusion-only document.
        foreach (var element in rendered)
        {
            merged[element.Name] = element.Value;
        }

        foreach (var deniedPath in deniedPaths)
        {
            merged[deniedPath] = 0;
        }

        return merged;
    }

    /// <summary>
    /// Whether an include written at <paramref name="path"/> reads any part of one of the denied paths - the path
    /// itself, something nested under it, or a parent document that would be returned in full.
    /// </summary>
    internal static bool TouchesDenied(string path, HashSet<string> deniedPaths)
    {
        foreach (var deniedPath in deniedPaths)
        {
            // Three overlaps count: the same path, a denied path nested under the include
            // (including "a" returns "a.b" in full), and an include nested under a denied path
            // ("a.b" under denied "a").
            if (deniedPath.Equals(path, StringComparison.Ordinal) ||
                deniedPath.StartsWith(path + ".", StringComparison.Ordinal) ||
                path.StartsWith(deniedPath + ".", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the caller asked for specific fields - included (1) or excluded (0) - rather than a computed shape.
    /// </summary>
    /// <remarks>
    /// Path-keyed projections are the only ones the rewrite can restrict by changing a number to 0. A computed
    /// projection's values are expressions and cannot be edited that way.
    /// </remarks>
    private static bool IsPathKeyed(BsonDocument projection)
    {
        foreach (var element in projection)
        {
            // Anything that is not a number or boolean, such as a string, a document or an
            // expression, makes the whole projection computed; a computed _id too, since it can
            // read a denied field.
            if (!element.Value.IsNumeric && !element.Value.IsBoolean)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Fails closed when a computed projection reads a denied field.
    /// </summary>
    private static void VerifyReferences(
        Type entityType,
        BsonDocument projection,
        FieldSchema schema,
        in FieldMask mask)
    {
        var references = new List<string>();
        CollectFieldReferences(projection, references);
        // A key that includes a field, or applies $slice or $elemMatch to it, reads that field too,
        // so an inclusion beside a computed field is judged as a reference is.
        references.AddRange(projection
            .Where(e => IsInclusion(new BsonDocument(e.Name, e.Value))
                        || e.Value is BsonDocument { ElementCount: > 0 } operand && operand.Names.First() is "$slice" or "$elemMatch")
            .Select(e => "$" + e.Name));

        var deniedPaths = DeniedPaths(schema, in mask);
        var offending = new List<string>();

        foreach (var raw in references)
        {
            // $$ROOT is the whole document by construction - a projection built from it is a rewrite, not a read.
            if (raw.StartsWith("$$", StringComparison.Ordinal))
            {
                offending.Add(raw);
                continue;
            }

            // The schema normalises index segments ("roles.9.tenantIds"), and so must the reference it is judged by -
            // otherwise a denial reached through an index spelled the other way round is missed by exact comparison.
            var path = FieldPathNormalizer.Normalize(raw[1..]);

            // A reference is denied when it reads a denied path, a parent document that holds one,
            // or a part of one; any other reference is not treated as denied.
            if (TouchesDenied(path, deniedPaths))
            {
                offending.Add(path);
            }
        }

        if (offending.Count > 0)
        {
            // A caller-supplied projection naming a denied field is refused, not narrowed - rewriting it would resolve
            // the conflict by dropping a field the caller explicitly asked for.
            throw new FieldSecurityViolationException(
                entityType,
                FieldOperation.Read,
                [.. offending.Distinct(StringComparer.Ordinal)]);
        }
    }

    /// <summary>
    /// Collects every field reference ("$path") the projection reads.
    /// </summary>
    /// <remarks>
    /// Aggregation switched on <c>$expr</c> / <c>$let</c> / <c>$objectToArray</c> can reference a field as easily as a
    /// computed value does, so the projection is not trusted to be shape-only.
    /// </remarks>
    private static void CollectFieldReferences(BsonValue value, List<string> sink)
    {
        switch (value)
        {
            case BsonDocument document:
                foreach (var element in document)
                {
                    CollectFieldReferences(element.Value, sink);
                }

                break;

            case BsonArray array:
                foreach (var element in array)
                {
                    CollectFieldReferences(element, sink);
                }

                break;

            // Any string starting with '$' is taken as a field reference, wherever it sits in
            // nested documents or arrays, so operator arguments are scanned as well.
            case BsonString { Value: var text } when text.StartsWith('$'):
                sink.Add(text);
                break;
        }
    }

    /// <inheritdoc />
    public void Verify<T, TResult>(
        Type entityType,
        Expression<Func<T, TResult>>? projection,
        in FieldMask mask)
    {
        if (projection is null || mask.AllowsAll)
        {
            return;
        }

        var schema = _schemaProvider.For(entityType);
        var paths = new List<string>();

        CollectMemberPaths(projection.Body, projection.Parameters.FirstOrDefault(), paths);

        // Paths are matched against property paths, not stored field paths, because a lambda names
        // C# members. A path reads a denied field when it names it, a parent object holding it or a
        // part of it, and the whole entity, recorded as an empty path, reads every denied field.
        var deniedPaths = mask.EnumerateDenied()
            .Select(index => schema[index].PropertyPath)
            .ToHashSet(StringComparer.Ordinal);
        var offending = paths.Contains(string.Empty)
            ? [.. deniedPaths]
            : paths
                .Where(path => TouchesDenied(path, deniedPaths))
                .Distinct(StringComparer.Ordinal)
                .ToList();

        if (offending.Count > 0)
        {
            throw new FieldSecurityViolationException(entityType, FieldOperation.Read, offending);
        }
    }

    private static BsonDocument Render<T>(ProjectionDefinition<T> projection)
    {
        var serializer = BsonSerializer.SerializerRegistry.GetSerializer<T>();

        return projection.Render(new RenderArgs<T>(serializer, BsonSerializer.SerializerRegistry));
    }

    internal static bool IsInclusion(BsonDocument projection)
    {
        foreach (var element in projection)
        {
            if (element.Name == "_id")
            {
                continue;
            }

            // Any non-zero number or a true boolean marks an inclusion, so 1, 2 or true all count.
            if (element.Value.IsNumeric && element.Value.ToDouble() != 0)
            {
                return true;
            }

            if (element.Value.IsBoolean && element.Value.AsBoolean)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects every dotted property path the lambda reads, rooted at its parameter.
    /// </summary>
    private static void CollectMemberPaths(
        Expression? expression,
        ParameterExpression? parameter,
        List<string> sink)
    {
        switch (expression)
        {
            case null:
                return;

            case MemberExpression member:
                {
                    var path = TryBuildPath(member, parameter);

                    if (path is not null)
                    {
                        sink.Add(path);
                        return;
                    }

                    // Not a direct chain off the parameter - a call, a captured value, something computed. The
                    // sub-expressions are still scanned, because a denied field can hide beneath any of them.
                    CollectMemberPaths(member.Expression, parameter, sink);
                    break;
                }

            case NewExpression newExpression:
                foreach (var argument in newExpression.Arguments)
                {
                    CollectMemberPaths(argument, parameter, sink);
                }

                break;

            case MemberInitExpression init:
                CollectMemberPaths(init.NewExpression, parameter, sink);

                // Assignments, nested member bindings and list bindings are all walked.
                foreach (var binding in init.Bindings)
                {
                    CollectBindingPaths(binding, parameter, sink);
                }

                break;

            // The parameter itself hands on the whole entity, recorded as an empty path.
            case ParameterExpression root when root == parameter:
                sink.Add(string.Empty);
                break;

            // A nested lambda's body and an array's elements can read the parameter's members too.
            case LambdaExpression lambda:
                CollectMemberPaths(lambda.Body, parameter, sink);
                break;

            case NewArrayExpression array:
                foreach (var element in array.Expressions)
                {
                    CollectMemberPaths(element, parameter, sink);
                }

                break;

            case UnaryExpression unary:
                CollectMemberPaths(unary.Operand, parameter, sink);
                break;

            case BinaryExpression binary:
                CollectMemberPaths(binary.Left, parameter, sink);
                CollectMemberPaths(binary.Right, parameter, sink);
                break;

            case ConditionalExpression conditional:
                CollectMemberPaths(conditional.Test, parameter, sink);
                CollectMemberPaths(conditional.IfTrue, parameter, sink);
                CollectMemberPaths(conditional.IfFalse, parameter, sink);
                break;

            case MethodCallExpression call:
                CollectMemberPaths(call.Object, parameter, sink);

                foreach (var argument in call.Arguments)
                {
                    CollectMemberPaths(argument, parameter, sink);
                }

                break;
        }
    }

    /// <summary>
    /// Collects the paths that one binding of an object initializer reads, nested bindings included.
    /// </summary>
    private static void CollectBindingPaths(MemberBinding binding, ParameterExpression? parameter, List<string> sink)
    {
        switch (binding)
        {
            case MemberAssignment assignment:
                CollectMemberPaths(assignment.Expression, parameter, sink);
                break;

            case MemberMemberBinding nested:
                foreach (var inner in nested.Bindings)
                {
                    CollectBindingPaths(inner, parameter, sink);
                }

                break;

            case MemberListBinding list:
                foreach (var argument in list.Initializers.SelectMany(initializer => initializer.Arguments))
                {
                    CollectMemberPaths(argument, parameter, sink);
                }

                break;
        }
    }

    /// <summary>
    /// Walks a member chain down to the ROOT-BOUND lambda parameter and returns its dotted path, or <c>null</c>
    /// when the chain is not rooted at that parameter.
    /// </summary>
    private static string? TryBuildPath(MemberExpression member, ParameterExpression? parameter)
    {
        var names = new List<string>();
        Expression? current = member;

        while (current is MemberExpression m)
        {
            // The chain is walked from the outermost member inward, so each name is inserted at
            // the front; x.A.B yields "A.B".
            names.Insert(0, m.Member.Name);
            current = m.Expression;
        }

        // With no parameter to compare against, a chain rooted at any parameter is accepted.
        if (current is not ParameterExpression root || (parameter is not null && root != parameter))
        {
            return null;
        }

        return string.Join('.', names);
    }
}
