namespace MongoDbRepositories.Fields;

/// <summary>
/// The set of field classification names this library recognises, and its built-in names.
/// </summary>
/// <remarks>
/// <para>
/// Classifications are free-form strings so that a product can introduce its own policy
/// classes without a library release. The constants below are merely the names the library
/// understands by default; nothing stops an application registering and using its own.
/// </para>
/// <para>
/// Unknown names are tolerated at read time (a field with an unrecognised classification is
/// simply not cleared by any built-in policy) but flagged once at schema-build time, so a
/// spelling mistake surfaces at startup rather than as silent over-disclosure.
/// </para>
/// </remarks>
public static class FieldClassifications
{
    /// <summary>Safe to disclose to anyone who can read the record.</summary>
    public const string Public = "Public";

    /// <summary>Safe to disclose to an authenticated caller acting within an organization.</summary>
    public const string Internal = "Internal";

    /// <summary>
    /// Personally identifiable information. Disclosure obligations under data-protection law
    /// attach to this more strictly than to <see cref="Internal"/>.
    /// </summary>
    public const string Pii = "Pii";

    /// <summary>
    /// Government-issued identifiers, certain key numbers and similar material where a
    /// leaked value alone enables identity abuse. Stricter than <see cref="Pii"/>.
    /// </summary>
    public const string SensitivePii = "SensitivePii";

    /// <summary>A banking, card, wallet or other account number.</summary>
    public const string Financial = "Financial";

    /// <summary>Salary, payroll, bonus, stock or otherwise employment-compensation data.</summary>
    public const string Compensation = "Compensation";

    /// <summary>Credentials, tokens, role lists and other authorization material.</summary>
    public const string Security = "Security";

    // Case-insensitive so that a registration differing only in casing does not create a
    // second, distinct classification.
    private static readonly HashSet<string> RegisteredNames = new(StringComparer.OrdinalIgnoreCase)
    {
        Public, Internal, Pii, SensitivePii, Financial, Compensation, Security
    };

    /// <summary>Every known classification name, built-in and application-registered.</summary>
    /// <remarks>A copy taken under the lock, so a concurrent Register cannot change it mid-enumeration.</remarks>
    public static IReadOnlyCollection<string> Registered
    {
        get
        {
            lock (RegisteredNames)
            {
                return RegisteredNames.ToArray();
            }
        }
    }

    /// <summary>Registers an application-defined classification name.</summary>
    public static void Register(string classification)
    {
        // Null, empty and whitespace names are rejected here, which matches IsRegistered answering
        // false for them.
        ArgumentException.ThrowIfNullOrWhiteSpace(classification);
        // The set is static and mutable, and HashSet is not safe for concurrent writes, so every
        // access goes through this lock.
        lock (RegisteredNames)
        {
            // Re-registering a name, or the same name in another casing, is a no-op because the
            // set compares case-insensitively.
            RegisteredNames.Add(classification);
        }
    }

    /// <summary>Whether <paramref name="classification"/> is a known classification name.</summary>
    public static bool IsRegistered(string classification)
    {
        // Blank input is answered without taking the lock and never counts as registered.
        if (string.IsNullOrWhiteSpace(classification))
        {
            return false;
        }
        // Reads lock too, because a concurrent Register could otherwise resize the set mid-lookup.
        lock (RegisteredNames)
        {
            return RegisteredNames.Contains(classification);
        }
    }
}
