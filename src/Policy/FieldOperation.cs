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
    /// <summary>
    /// Granted beside Read by a column-permission token that names no operation suffix.
    /// </summary>
    Properties,
}
