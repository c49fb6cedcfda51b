using System.Collections.Concurrent;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>
/// Compiles one operation's field policy from a snapshot.
/// </summary>
public interface IFieldMaskCompiler
{
    /// <summary>
    /// Compilation takes the snapshot explicitly, so the result depends only on the type, the
    /// operation and that snapshot.
    /// </summary>
    CompiledFieldPolicy Compile(Type entityType, FieldOperation operation, FieldPolicySnapshot snapshot);
}

/// <summary>Resolves the current field mask for one operation.</summary>
public interface IFieldMaskResolver
{
    /// <summary>
    /// ValueTask allows a result to be returned without allocating when no asynchronous work is
    /// needed. Await each result once only.
    /// </summary>
    ValueTask<FieldMask> ResolveAsync<T>(FieldOperation operation, CancellationToken cancellationToken = default);
    ValueTask<FieldMask> ResolveAsync(Type entityType, FieldOperation operation, CancellationToken cancellationToken = default);
}
