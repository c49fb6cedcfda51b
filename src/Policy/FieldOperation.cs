namespace MongoDbRepositories.Policy;

/// <summary>The operation a field mask is resolved for.</summary>
public enum FieldOperation
{
    /// <summary>
    /// Read is the first member, so a default FieldOperation means Read.
    /// </summary>
    Read,
    Insert,
    Update,
}
