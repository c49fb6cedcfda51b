using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using System.Collections.Concurrent;
using System.Text.Json;

namespace MongoDbRepositories.Policy
{
    /// <summary>
    /// Configuration for <see cref="KeyStoreUserFeatureProvider"/>.
    /// </summary>
    public class FeatureSourceOptions
    {
        /// <summary>
        /// Key pattern, resolved by substituting <c>{userId}</c>, <c>{sessionId}</c> and
        /// <c>{tenantId}</c> (case-insensitive) from the <see cref="SecurityContext"/>.
        /// </summary>
        public string KeyPattern { get; set; } = "{userId}_Permission";

        /// <summary>
        /// The property on each array element that carries the feature identifier, matched
        /// case-insensitively.
        /// </summary>
        public string FeatureIdProperty { get; set; } = "FeatureId";

        /// <summary>
        /// Further key patterns whose features are <b>unioned</b> with the primary.
        /// </summary>
        public IList<string> AdditionalKeyPatterns { get; set; } = new List<string>();

        /// <summary>
        /// Roles granted an unrestricted view of classified fields, compared case-insensitively.
        /// </summary>
        public ISet<string> BypassRoles { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tenantadmin"
        };
    }

    /// <summary>
    /// Reads a user's feature IDs from the KeyStore.
    /// This is the implementation of <see cref="IUserFeatureProvider"/> that ships with this
    /// library.
    /// </summary>
    /// <remarks>
    /// The resolved set is cached per <c>(tenant, user, session)</c> for <see
    /// cref="MongoDbRepositoryOptions.FeatureCacheTtl"/>.
    /// </remarks>
    public class KeyStoreUserFeatureProvider : IUserFeatureProvider
    {
        private readonly ISecurityContextProvider _securityContextProvider;
        private readonly MongoDbRepositoryOptions _options;
        private readonly ILogger<KeyStoreUserFeatureProvider> _logger;

        // `IKeyStore` is optional so that this type can be constructed without one. When it is
        // absent the provider logs a warning and resolves to an empty set.
        private readonly IKeyStore? _keyStore;

        /// <summary>
        /// Leaves the key store null, so every lookup resolves to an empty set.
        /// </summary>
        public KeyStoreUserFeatureProvider(
            ISecurityContextProvider securityContextProvider,
            IOptions<MongoDbRepositoryOptions> options,
            ILogger<KeyStoreUserFeatureProvider> logger)
            : this(securityContextProvider, options, logger, keyStore: null)
        {
        }

        public KeyStoreUserFeatureProvider(
            ISecurityContextProvider securityContextProvider,
            IOptions<MongoDbRepositoryOptions> options,
            ILogger<KeyStoreUserFeatureProvider> logger,
            IKeyStore? keyStore)
        {
            _securityContextProvider = securityContextProvider;
            _options = options.Value;
            _logger = logger;
            _keyStore = keyStore;
        }

        // Keyed by tenant+user+session because this reads one principal's set; an unkeyed
        // singleton would hand one tenant another's features.
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);

        // A context with no roles at all falls through to the ordinary feature check instead of
        // being treated as privileged.
        public bool IsPrivilegedBypass
        {
            get
            {
                try
                {
                    IEnumerable<string>? roles = _securityContextProvider.GetSecurityContext().Roles;
                    // A failure to read the context counts as not privileged.
                    return roles is not null && roles.Any(_options.FeatureSource.BypassRoles.Contains);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public async ValueTask<IReadOnlySet<string>> GetFeatureIdsAsync(CancellationToken cancellationToken = default)
        {
            // A null key means no user and no session, or an unreadable context. Such calls load
            // every time and are never cached.
            string? cacheKey = BuildCacheKey();
            if (cacheKey != null &&
                _cache.TryGetValue(cacheKey, out CacheEntry? cached) &&
                DateTime.UtcNow < cached.ExpiresAt)
            {
                // The cached set is one instance shared by every caller holding the same key.
                return cached.Features;
            }

            IReadOnlySet<string> features = await LoadAsync();
            if (cacheKey != null)
            {
                // Concurrent misses may each load; the last write wins. Entries are never removed,
                // only replaced once they expire. An empty result from a failed read is cached
                // like any other until the TTL passes.
                _cache[cacheKey] = new CacheEntry(features, DateTime.UtcNow.Add(_options.FeatureCacheTtl));
            }

            return features;
        }

        private string? BuildCacheKey()
        {
            try
            {
                SecurityContext securityContext = _securityContextProvider.GetSecurityContext();
                if (string.IsNullOrEmpty(securityContext.UserId) && string.IsNullOrEmpty(securityContext.SessionId))
                {
                    return null;
                }

                return string.Join("|", securityContext.TenantId, securityContext.UserId, securityContext.SessionId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<IReadOnlySet<string>> LoadAsync()
        {
            if (_keyStore is null)
            {
                _logger.LogWarning(
                    "No {KeyStore} is registered, so no features can be resolved and every classified field will be denied.",
                    nameof(IKeyStore));
                return Empty;
            }

            SecurityContext securityContext;
            try
            {
                securityContext = _securityContextProvider.GetSecurityContext();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "Features could not be resolved because the security context is unavailable. ErrorType: {ErrorType}",
                    exception.GetType().Name);
                return Empty;
            }

            // Case-insensitive, so `Export` and `export` count as one feature across all keys.
            var features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pattern in Patterns())
            {
                // Missing context values become empty strings, so a key is skipped only when the
                // whole result is blank.
                string key = Substitute(pattern, securityContext);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                foreach (string featureId in await ReadKeyAsync(key))
                {
                    features.Add(featureId);
                }
            }

            return features;
        }

        private IEnumerable<string> Patterns()
        {
            // The primary pattern is always read first, then each additional pattern in order. All
            // results are unioned.
            yield return _options.FeatureSource.KeyPattern;
            foreach (string pattern in _options.FeatureSource.AdditionalKeyPatterns)
            {
                yield return pattern;
            }
        }

        private static string Substitute(string pattern, SecurityContext securityContext)
        {
            // Default pattern with user `u1`: `u1_Permission`. Placeholder matching ignores case,
            // so `{USERID}` also works.
            return (pattern ?? string.Empty)
                .Replace("{userId}", securityContext.UserId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{sessionId}", securityContext.SessionId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{tenantId}", securityContext.TenantId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<IReadOnlyCollection<string>> ReadKeyAsync(string key)
        {
            string? raw;
            try
            {
                raw = await _keyStore!.GetValueAsync(key);
            }
            catch (Exception exception)
            {
                // Infrastructure failure, not a permission decision. Distinct from an absent key,
                // which is a legitimate user holding nothing yet, and distinct from a present but
                // malformed value — all three must remain diagnosable.
                _logger.LogWarning(
                    "Feature cache key could not be read. ErrorType: {ErrorType}",
                    exception.GetType().Name);
                // Only this key contributes nothing; the remaining patterns are still read.
                return Array.Empty<string>();
            }

            return string.IsNullOrWhiteSpace(raw)
                ? Array.Empty<string>()
                : ParseFeatureIds(raw, _options.FeatureSource.FeatureIdProperty);
        }

        /// <summary>
        /// Parses a JSON array of entries. An object entry contributes the value of the configured
        /// property (string or number, matched case-insensitively); a string entry contributes
        /// itself. Anything that is not a JSON array yields no features.
        /// </summary>
        internal static IReadOnlyCollection<string> ParseFeatureIds(string payload, string identifierProperty)
        {
            // Duplicates are kept here; the caller's set removes them.
            var featureIds = new List<string>();

            try
            {
                using JsonDocument document = JsonDocument.Parse(payload);
                JsonElement root = document.RootElement;

                if (root.ValueKind != JsonValueKind.Array)
                {
                    return featureIds;
                }

                // `[{"FeatureId":"a"},"b",3,{"featureid":7}]` yields `a`, `b`, `7`. Top-level
                // numbers, nulls and nested arrays are ignored.
                foreach (JsonElement element in root.EnumerateArray())
                {
                    switch (element.ValueKind)
                    {
                        case JsonValueKind.Object:
                            if (TryReadProperty(element, identifierProperty, out string fromObject))
                            {
                                featureIds.Add(fromObject);
                            }
                            break;

                        case JsonValueKind.String:
                            string? scalar = element.GetString();
                            if (!string.IsNullOrWhiteSpace(scalar))
                            {
                                featureIds.Add(scalar);
                            }
                            break;
                    }
                }
            }
            catch (JsonException)
            {
                return Array.Empty<string>();
            }

            return featureIds;
        }

        private static bool TryReadProperty(JsonElement element, string propertyName, out string value)
        {
            value = string.Empty;

            // The first property whose name matches decides. If its value is blank or not a
            // scalar, later properties with the same name are not tried.
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A number keeps its raw JSON text, so `1.0` stays `1.0` and does not become `1`.
                string? candidate = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.ToString(),
                    _ => null
                };

                if (string.IsNullOrWhiteSpace(candidate))
                {
                    return false;
                }

                value = candidate;
                return true;
            }

            return false;
        }

        private static readonly IReadOnlySet<string> Empty =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private sealed record CacheEntry(IReadOnlySet<string> Features, DateTime ExpiresAt);
    }
}
