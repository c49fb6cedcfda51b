/*
 * Holds the acknowledgement flag and the per-kind counts of a bulk write; the init-only properties
 * fix each value once the object is built.
 */
namespace MongoDbRepositories;

public sealed class BulkWriteOutcome
{
    public bool IsAcknowledged { get; init; }
    public long InsertedCount { get; init; }
    public long MatchedCount { get; init; }
    public long ModifiedCount { get; init; }
    public long DeletedCount { get; init; }
    public long UnmatchedModels { get; init; }
}
