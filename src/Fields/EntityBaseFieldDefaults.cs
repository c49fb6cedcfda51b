using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Fields;

/// <summary>
/// Built-in classifications for the fields every entity inherits from
/// <c>SeliseBlocks.Genesis.Framework.PDS.Entity.EntityBase</c>, independent of any product's
/// own entity types.
/// </summary>
public static class EntityBaseFieldDefaults
{
    /// <summary>
    /// Maps each <c>EntityBase</c> member name to its default classification.
    /// </summary>
    /// <remarks>
    /// <para>
    /// These defaults are keyed by member PATH, for example <c>ItemId</c> rather than just
    /// <c>_id</c>, so they match exactly the same way declared classifications do (see
    /// <see cref="FieldDescriptor.PropertyPath"/>). Name-based matching here would be
    /// indistinguishable from matching some unrelated product property that happens to share
    /// a name.
    /// </para>
    /// <para>
    /// The role and id allow-lists are deliberately classified
    /// <see cref="FieldClassifications.Security"/> rather than
    /// <see cref="FieldClassifications.Public"/>. They record the <b>capability posture of a
    /// specific record</b> — exactly who is permitted to read, write, update or delete it.
    /// Disclosing that to a caller who cannot themselves modify the record is an authorization
    /// oracle: it tells them what access control protects, even though it does not hand them
    /// the protected value.
    /// </para>
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, string> Classifications =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(EntityBase.ItemId)] =
                FieldClassifications.Public,

            // Tenant ownership and timestamps are operational metadata, not personal data,
            // hence Internal rather than Public.
            [nameof(EntityBase.TenantId)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.CreateDate)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.CreatedBy)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.LastUpdateDate)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.LastUpdatedBy)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.Language)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.Tags)] =
                FieldClassifications.Internal,
            [nameof(EntityBase.IsMarkedToDelete)] =
                FieldClassifications.Internal,

            // Capability posture and the explicit id allow-lists are security metadata: who is
            // allowed to do what to a given record and which specific principals hold that
            // permission. Strictly classified, deliberately.
            [nameof(EntityBase.RolesAllowedToRead)] =
                FieldClassifications.Security,
            [nameof(EntityBase.RolesAllowedToWrite)] =
                FieldClassifications.Security,
            [nameof(EntityBase.RolesAllowedToUpdate)] =
                FieldClassifications.Security,
            [nameof(EntityBase.RolesAllowedToDelete)] =
                FieldClassifications.Security,
            [nameof(EntityBase.IdsAllowedToRead)] =
                FieldClassifications.Security,
            [nameof(EntityBase.IdsAllowedToWrite)] =
                FieldClassifications.Security,
            [nameof(EntityBase.IdsAllowedToUpdate)] =
                FieldClassifications.Security,
            [nameof(EntityBase.IdsAllowedToDelete)] =
                FieldClassifications.Security,
        };

    /// <summary>
    /// <c>EntityBase</c> members that are ALWAYS readable even on a record the caller would
    /// otherwise be shown only as an access denial. <c>_id</c> is the only such member because
    /// returning an object's identifier is the least the API contract can promise about it.
    /// </summary>
    public static readonly IReadOnlyCollection<string> AlwaysReadable = new HashSet<string>(
        StringComparer.Ordinal)
    {
        nameof(EntityBase.ItemId)
    };
}
