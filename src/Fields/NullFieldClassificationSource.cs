namespace MongoDbRepositories.Fields;

/// <summary>
/// Registered when no classification source exists — every field is then recorded as
/// unclassified, which the conformance test turns into a failing assertion rather than a
/// silent empty pass.
/// </summary>
public sealed class NullFieldClassificationSource : IFieldClassificationSource
{
    /// <summary>
    /// Returning null for every path leaves every field with no classification from this source.
    /// </summary>
    public string? GetClassification(string entityName, string fieldPath) => null;

    /// <summary>
    /// An empty list means no configured path can be reported as pointing at nothing.
    /// </summary>
    public IReadOnlyCollection<string> GetConfiguredFieldPaths(string entityName) => [];
}
