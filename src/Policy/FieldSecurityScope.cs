/*
 * Persisted scope for one field path of a named entity, holding a default classification and a
 * sealed flag.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy;

public class FieldSecurityScope : EntityBase
{
    public string EntityName { get; set; }
    public string FieldPath { get; set; }
    /// <summary>
    /// Nullable, so enablement can be left unset as well as set to true or false.
    /// </summary>
    public bool? Enabled { get; set; }
    public string DefaultClassification { get; set; }
    public bool Sealed { get; set; }
}
