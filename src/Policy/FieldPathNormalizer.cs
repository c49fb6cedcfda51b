namespace MongoDbRepositories.Policy;

/// <summary>
/// Reduces a MongoDB field path to the form the schema indexes by, so that `Values.2`, `Values.$`
/// and `Values.$[x]` all hit the `Values` entry rather than looking like three unrelated fields.
/// </summary>
public static class FieldPathNormalizer
{
    /// <summary>
    /// `Items.3.Price` and `Items.$[i].Price` both become `Items.Price`. A path made only of
    /// positional segments, such as `0.$`, becomes empty. A path without dots is returned as is,
    /// even `$` or `12`.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Fast path: a path without dots needs no splitting and re-joining.
        if (path.IndexOf('.') < 0)
        {
            return path;
        }

        string[] segments = path.Split('.');
        var kept = new List<string>(segments.Length);
        foreach (string segment in segments)
        {
            if (segment.Length == 0 || segment == "$" || segment.StartsWith("$[", StringComparison.Ordinal))
            {
                continue;
            }

            if (segment.All(char.IsDigit))
            {
                continue;
            }

            kept.Add(segment);
        }

        return string.Join(".", kept);
    }
}
