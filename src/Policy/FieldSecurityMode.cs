using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

/// <summary>Whether field security only observes or is enforced.</summary>
public enum FieldSecurityMode
{
    /// <summary>
    /// Shadow is the first member, so a default FieldSecurityMode observes rather than enforces.
    /// </summary>
    Shadow,
    Enforce,
}

/// <summary>How a disallowed authored field is handled on the write path.</summary>
public enum FieldWriteViolationBehaviour
{
    /// <summary>
    /// Throw is the first member and so is the default when nothing is set.
    /// </summary>
    Throw,
    Strip,
}
