namespace MongoDbRepositories.Policy;

public sealed class EntityPolicyDocument
{
    public string EntityName { get; set; } = string.Empty;

    /// <summary>
    /// Tri-state. <c>null</c> means the section does not say.
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Mongo field path → classification.
    /// </summary>
    public IDictionary<string, string> Fields { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Classification applied to fields not listed in <see cref="Fields"/>.</summary>
    public string? DefaultClassification { get; set; }

    /// <summary>
    /// When true, applying the document removes the entity's stored field classifications and
    /// grants that it does not declare.
    /// </summary>
    public bool Prune { get; set; }

    /// <summary>Classification → operation → granted full names.</summary>
    public IDictionary<string, EntityPolicyGrant> Grants { get; set; } =
        new Dictionary<string, EntityPolicyGrant>(StringComparer.OrdinalIgnoreCase);
}

public sealed class EntityPolicyGrant
{
    /// <summary>
    /// Lists start empty rather than null, so an unlisted operation grants nothing instead of
    /// failing.
    /// </summary>
    public IList<string> Read { get; set; } = new List<string>();
    public IList<string> Insert { get; set; } = new List<string>();
    public IList<string> Update { get; set; } = new List<string>();

    /// <summary>
    /// Operations other than Read, Insert and Update get a fresh empty list, so adding to it
    /// changes no grant.
    /// </summary>
    public IList<string> For(FieldOperation operation) => operation switch
    {
        FieldOperation.Read => Read,
        FieldOperation.Insert => Insert,
        FieldOperation.Update => Update,
        _ => new List<string>(),
    };
}
