/*
 * Persisted entity that pairs one field path of a named entity with a classification label.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy;

public class FieldClassificationMap : EntityBase
{
    public string EntityName { get; set; }
    public string FieldPath { get; set; }
    public string Classification { get; set; }
}
