// Stand-in for the framework's host services (SeliseBlocks.Genesis.Framework), which no registry
// serves: a security context the host sets and an in-memory key store.
using System.Collections.Concurrent;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace SeliseBlocks.Genesis.Framework;

/// <summary>
/// Hands out the context the host set last; reading it before one is set throws, as an
/// unauthenticated call would.
/// </summary>
public class SecurityContextProvider : ISecurityContextProvider
{
    public SecurityContext? Current { get; set; }

    public SecurityContext GetSecurityContext() =>
        Current ?? throw new InvalidOperationException("No security context is set.");
}

/// <summary>
/// Keeps keys in memory for the life of the process.
/// </summary>
public class InMemoryKeyStore : IKeyStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public Task<string?> GetValueAsync(string key) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task AddKeyAsync(string key, string value)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }
}
