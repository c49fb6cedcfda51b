namespace MongoDbRepositories.Fields;

/// <summary>
/// Declares the <see cref="FieldClassifications">classification</see> of a property on a
/// product entity, for example <c>[FieldClassification(FieldClassifications.Pii)]</c>.
/// </summary>
/// <remarks>
/// <para>
/// This attribute is the whole declaration format for product entities. A classification
/// that lives next to the type it describes cannot drift out of sync with it and is visible
/// in code review the moment a field is added. An attribute on a property is invisible to
/// JSON serialization and therefore changes neither a generated spec nor any runtime model
/// binding.
/// </para>
/// <para>
/// Apply it to a <b>property</b> or field, not the type. Applying it at type level would let a
/// product accidentally classify every field on an entity as sensitive, which is the exact
/// opposite of the "fail closed to the strictest class" contract the rest of this library
/// guarantees for <i>unclassified</i> fields, and would make the declaration unreadable.
/// </para>
/// <para>
/// With <c>AllowMultiple = false</c>, a second attribute on the same member is a compile
/// error, so two declarations can never disagree about which one should win.
/// </para>
/// </remarks>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false,
    Inherited = true)]
public sealed class FieldClassificationAttribute : Attribute
{
    public FieldClassificationAttribute(string classification)
    {
        // A blank classification fails when the attribute is read through reflection, not at
        // compile time, because attribute constructors run only then.
        ArgumentException.ThrowIfNullOrWhiteSpace(classification);
        Classification = classification;
    }

    /// <summary>The declared classification name, e.g. <see cref="FieldClassifications.Pii"/>.</summary>
    public string Classification { get; }
}
