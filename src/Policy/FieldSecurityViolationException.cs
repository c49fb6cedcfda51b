/*
 * Reports a refused field operation, keeping the entity type, the operation and the denied paths
 * as properties and joining the paths into the message, e.g. "Read on 'Order' was refused: price,
 * cost."
 */
namespace MongoDbRepositories.Policy;

public sealed class FieldSecurityViolationException : Exception
{
    public FieldSecurityViolationException(
        Type entityType,
        FieldOperation operation,
        IReadOnlyList<string> deniedFieldPaths)
        : base($"{operation} on '{entityType.Name}' was refused: " +
               $"{string.Join(", ", deniedFieldPaths)}.")
    {
        EntityType = entityType;
        Operation = operation;
        DeniedFieldPaths = deniedFieldPaths;
    }

    public Type EntityType { get; }

    public FieldOperation Operation { get; }

    public IReadOnlyList<string> DeniedFieldPaths { get; }
}
