using System.Numerics;
using System.Runtime.CompilerServices;

namespace MongoDbRepositories.Fields;

/// <summary>
/// An immutable bit vector over a <see cref="FieldSchema"/>'s field indices, where a <b>set</b>
/// bit means <b>allowed</b> and a <b>clear</b> bit means <b>removed</b>.
/// </summary>
/// <remarks>
/// <para>
/// The bit layout is fixed per entity by its <see cref="FieldSchema"/>. Deliberately, a mask
/// does NOT encode which principals a policy class is visible to: that would make the schema
/// depend on the request, and the schema is cached per entity type. Per-request visibility is
/// computed where the masks are combined, not baked into them.
/// </para>
/// <para>
/// Backed by <see cref="UInt64"/> words so masks for entities with more than 64 fields are
/// well-defined, and <see cref="Union"/>/<see cref="Intersect"/> pay only one word for every 64
/// fields ever registered on the same entity.
/// </para>
/// </remarks>
public readonly struct FieldMask : IEquatable<FieldMask>
{
    /// <summary>
    /// One ulong per 64 fields: field i lives in word i / 64 at bit i % 64, so field 70 is word 1,
    /// bit 6.
    /// </summary>
    private const int BitsPerWord = 64;

    // null => every defined bit is allowed (the "unrestricted" mask).
    private readonly ulong[]? _words;

    // Only meaningful when _words is null: true for All, false for None.
    private readonly bool _allWhenNoWords;

    /// <summary>
    /// Callers must pass a words array of NewWords(arity) length when words is non-null; WordAt and
    /// Allows index it without bounds checks.
    /// </summary>
    private FieldMask(int arity, ulong[]? words, bool allWhenNoWords)
    {
        Arity = arity;
        _words = words;
        _allWhenNoWords = allWhenNoWords;
    }

    /// <summary>How many fields this mask describes, i.e. the owning schema's field count.</summary>
    public int Arity { get; }

    /// <summary>A mask that allows every field.</summary>
    public static FieldMask All(int arity) => new(arity, null, true);

    /// <summary>A mask that allows no field.</summary>
    public static FieldMask None(int arity) => new(arity, null, false);

    /// <summary>A mask that allows exactly the given field indices and nothing else.</summary>
    public static FieldMask FromIndices(int arity, IEnumerable<int> indices)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(arity);
        ArgumentNullException.ThrowIfNull(indices);

        var words = NewWords(arity);
        var any = false;
        foreach (var index in indices)
        {
            // An out-of-range index throws instead of being ignored, so a mask built against the
            // wrong schema cannot quietly lose or gain a field.
            if (index < 0 || index >= arity)
            {
                throw new ArgumentOutOfRangeException(nameof(indices), index,
                    $"Field index is outside the schema arity of {arity}.");
            }
            // Listing the same index twice just sets the same bit again.
            words[index / BitsPerWord] |= 1UL << (index % BitsPerWord);
            any = true;
        }

        // An empty index sequence returns the canonical None without allocating.
        if (!any)
        {
            return None(arity);
        }
        return Normalize(arity, words);
    }

    /// <summary>Whether every field is allowed (the unrestricted mask).</summary>
    public bool AllowsAll
    {
        get
        {
            // With arity zero, AllowsAll and AllowsNone are both true.
            if (Arity == 0)
            {
                return true; // vacuously: there is nothing to remove
            }
            if (_words is null)
            {
                return _allWhenNoWords;
            }
            for (var word = 0; word < _words.Length; word++)
            {
                // The last word is compared against only the bits below Arity; for arity 70, word
                // 1 must equal 0x3F.
                if (_words[word] != WordFullMask(word, Arity))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Whether no field is allowed.</summary>
    public bool AllowsNone
    {
        get
        {
            if (Arity == 0)
            {
                return true;
            }
            if (_words is null)
            {
                return !_allWhenNoWords;
            }
            foreach (var word in _words)
            {
                if (word != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>How many fields this mask allows.</summary>
    public int AllowedCount
    {
        get
        {
            if (_words is null)
            {
                return _allWhenNoWords ? Arity : 0;
            }
            var count = 0;
            foreach (var word in _words)
            {
                // Bits at or above Arity are never set by any way of building a mask, so
                // popcount matches the field count.
                count += BitOperations.PopCount(word);
            }
            return count;
        }
    }

    /// <summary>Whether the field at <paramref name="fieldIndex"/> is allowed.</summary>
    public bool Allows(int fieldIndex)
    {
        // Out-of-range indices read as denied rather than throwing, so a lookup cannot turn a bad
        // index into access.
        if (fieldIndex < 0 || fieldIndex >= Arity)
        {
            return false;
        }
        if (_words is null)
        {
            return _allWhenNoWords;
        }
        return (_words[fieldIndex / BitsPerWord] & (1UL << (fieldIndex % BitsPerWord))) != 0;
    }

    /// <summary>
    /// The fields allowed by <b>either</b> mask. Use this when combining masks that represent
    /// <b>different criteria</b>: the union may reveal MORE than either input, which is safe
    /// only because each input is independently a complete, fully strict result. Never use this
    /// to combine independent steps of a single pipeline; use <see cref="Intersect"/>.
    /// </summary>
    public FieldMask Union(in FieldMask other)
    {
        RequireSameArity(other);
        // Shortcuts return an existing instance; union with All is All, and union with None is the
        // other side unchanged.
        if (AllowsAll || other.AllowsNone)
        {
            return this;
        }
        if (other.AllowsAll || AllowsNone)
        {
            return other;
        }

        var words = NewWords(Arity);
        for (var word = 0; word < words.Length; word++)
        {
            words[word] = WordAt(word) | other.WordAt(word);
        }
        return Normalize(Arity, words);
    }

    /// <summary>
    /// The fields allowed by <b>both</b> masks. This is the only combination operator safe for
    /// independent pipeline steps, because it can never weaken a prior constraint.
    /// </summary>
    public FieldMask Intersect(in FieldMask other)
    {
        RequireSameArity(other);
        // Intersect mirrors Union: All defers to the other mask, and None wins outright.
        if (AllowsAll || other.AllowsNone)
        {
            return other;
        }
        if (other.AllowsAll || AllowsNone)
        {
            return this;
        }

        var words = NewWords(Arity);
        for (var word = 0; word < words.Length; word++)
        {
            words[word] = WordAt(word) & other.WordAt(word);
        }
        return Normalize(Arity, words);
    }

    /// <summary>The allowed field indices, ascending.</summary>
    public IEnumerable<int> EnumerateAllowed()
    {
        for (var index = 0; index < Arity; index++)
        {
            if (Allows(index))
            {
                yield return index;
            }
        }
    }

    /// <summary>The denied field indices, ascending.</summary>
    public IEnumerable<int> EnumerateDenied()
    {
        for (var index = 0; index < Arity; index++)
        {
            if (!Allows(index))
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// The wordless All and None forms are expanded on demand, so mixed operands combine word by
    /// word.
    /// </summary>
    private ulong WordAt(int wordIndex) => _words is null
        ? (_allWhenNoWords ? WordFullMask(wordIndex, Arity) : 0UL)
        : _words[wordIndex];

    private void RequireSameArity(in FieldMask other)
    {
        if (other.Arity != Arity)
        {
            throw new InvalidOperationException(
                $"Field masks have different arities ({Arity} and {other.Arity}) and cannot be combined.");
        }
    }

    /// <summary>
    /// Ceiling division: arity 64 gives 1 word, arity 65 gives 2, arity 0 gives an empty array.
    /// </summary>
    private static ulong[] NewWords(int arity) => new ulong[(arity + BitsPerWord - 1) / BitsPerWord];

    private static ulong WordFullMask(int wordIndex, int arity)
    {
        // For arity 70, word 1 has 6 remaining bits, giving (1 << 6) - 1 = 0x3F; words wholly past
        // Arity give 0.
        var remaining = arity - wordIndex * BitsPerWord;
        if (remaining >= BitsPerWord)
        {
            return ulong.MaxValue;
        }
        return remaining <= 0 ? 0UL : (1UL << remaining) - 1UL;
    }

    // Collapse to the canonical singleton forms so All and None never hold a words array and
    // therefore compare reliably by reference-free value.
    private static FieldMask Normalize(int arity, ulong[] words)
    {
        // The probe is built wordful so AllowsNone and AllowsAll examine the actual bits.
        var probe = new FieldMask(arity, words, false);
        if (probe.AllowsNone)
        {
            return None(arity);
        }
        return probe.AllowsAll ? All(arity) : probe;
    }

    /// <inheritdoc />
    public bool Equals(FieldMask other)
    {
        // Masks of different arities are never equal, even when both allow nothing.
        if (other.Arity != Arity)
        {
            return false;
        }
        // Equality compares allowed bits rather than storage, so a wordless All equals any all-set
        // words form.
        for (var index = 0; index < Arity; index++)
        {
            if (Allows(index) != other.Allows(index))
            {
                return false;
            }
        }
        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is FieldMask other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Arity);
        // Hashing goes through WordAt so the wordless and wordful forms of the same bits hash
        // alike, keeping this consistent with Equals.
        for (var word = 0; word < NewWords(Arity).Length; word++)
        {
            hash.Add(WordAt(word));
        }
        return hash.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        if (AllowsAll)
        {
            return $"FieldMask(all of {Arity})";
        }
        if (AllowsNone)
        {
            return $"FieldMask(none of {Arity})";
        }
        return $"FieldMask({AllowedCount} of {Arity})";
    }
}
