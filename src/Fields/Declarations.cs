namespace MongoDbRepositories.Fields;

/// <summary>Where a field's effective classification comes from.</summary>
public enum FieldClassificationOrigin
{
    /// <summary>
    /// None is 0, so an unset or default origin reads as unclassified.
    /// </summary>
    None = 0,
    Code = 1,
    Inherited = 2,
    /// <summary>
    /// In the reporter, a configured value wins over Code and Inherited; the numeric order of the
    /// values is not used there.
    /// </summary>
    Configuration = 3,
}

/// <summary>
/// Discovers the entity types a service offers.
/// </summary>
public interface IEntityTypeDiscovery
{
    /// <summary>
    /// The reporter's ReportAll covers exactly the types returned here.
    /// </summary>
    IReadOnlyCollection<Type> Discover();
}

/// <summary>
/// Configured field classifications per entity.
/// </summary>
public interface IFieldClassificationSource
{
    /// <summary>
    /// The configured classification for one path. Returns null when nothing is set.
    /// </summary>
    string? GetClassification(string entityName, string fieldPath);

    /// <summary>
    /// Every field path that has a configured classification for the entity.
    /// </summary>
    IReadOnlyCollection<string> GetConfiguredFieldPaths(string entityName);
}

/// <summary>Supplies the field schema of an entity type.</summary>
public interface IFieldSchemaProvider
{
    FieldSchema For<T>();
    FieldSchema For(Type entityType);
}

/// <summary>Produces and logs field schema drift reports.</summary>
public interface IFieldSchemaReporter
{
    FieldSchemaDriftReport Report<T>();
    FieldSchemaDriftReport Report(Type entityType);
    IReadOnlyCollection<FieldSchemaDriftReport> ReportAll();
    void LogDrift();
}
