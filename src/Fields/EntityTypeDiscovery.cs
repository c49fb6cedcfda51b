using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Fields;

/// <summary>
/// Finds <see cref="EntityBase"/>-shaped entity types in the running process.
/// </summary>
/// <remarks>
/// <para>
/// Discovery is reflection, so it is deliberately strict about what it accepts. A concrete
/// class only : <see cref="EntityBase"/> qualifies. Dynamic assemblies are skipped. Framework
/// and driver assemblies are skipped because none of their types is an entity, and scanning
/// them would cost time on every startup for nothing.
/// </para>
/// <para>
/// Concrete classes in an entity assembly that do NOT derive from <see cref="EntityBase"/>
/// (value objects, projections, helpers) are silently ignored, which is the whole point of
/// gating on <see cref="EntityBase"/> rather than naming.
/// </para>
/// </remarks>
public class EntityTypeDiscovery : IEntityTypeDiscovery
{
    // A host process loads a LOT of assemblies. Skipping the ones that can never contain an
    // entity is not an optimisation, it is what keeps startup sane and keeps an unrelated
    // package's types out of the schema set.
    private static readonly string[] IgnoredAssemblyPrefixes =
    {
        "System.", "Microsoft.", "netstandard", "mscorlib",
        "MongoDB.", "Newtonsoft.", "Azure.", "FluentValidation",
        "xunit.", "testhost"
    };

    private readonly MongoDbRepositoryOptions _options;
    private readonly ILogger<EntityTypeDiscovery> _logger;

    /// <summary>
    /// Initializes the discovery from repository options.
    /// </summary>
    /// <param name="options">The options supplying the entity assembly allow-list.</param>
    /// <param name="logger">The logger recording types that fail to load or assemblies that
    /// could not be scanned.</param>
    public EntityTypeDiscovery(IOptions<MongoDbRepositoryOptions> options,
        ILogger<EntityTypeDiscovery> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<Type> Discover()
    {
        var types = new List<Type>();
        // A non-empty allow-list replaces the scan entirely, so those assemblies are taken as
        // given and the ignored-prefix filter is never applied to them.
        var assemblies = _options.EntityAssemblies.Count > 0
            ? _options.EntityAssemblies
            : AppDomain.CurrentDomain.GetAssemblies().Where(IsCandidate).ToList();

        foreach (var assembly in assemblies)
        {
            foreach (var type in GetLoadableTypes(assembly))
            {
                // Abstract classes, interfaces, structs and the null slots a partial load can
                // leave are never entities, so they are dropped before the base-type check.
                if (type is null || type.IsAbstract || !type.IsClass)
                {
                    continue;
                }
                // Only the base type gates entry: a class in an entity assembly that does not
                // derive from EntityBase is skipped however it is named.
                if (typeof(EntityBase).IsAssignableFrom(type))
                {
                    types.Add(type);
                }
            }
        }

        // Ordinal, not culture-sensitive: the same process must produce the same schema order
        // regardless of the host's CurrentCulture.
        return types.Distinct()
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Dynamic assemblies are skipped, and so is any assembly whose name is null; the prefix test
    /// is ordinal and case-sensitive, so "system.Foo" would still be scanned.
    /// </summary>
    private static bool IsCandidate(Assembly assembly) =>
        !assembly.IsDynamic && assembly.GetName().Name is { } name
                            && !IgnoredAssemblyPrefixes.Any(prefix =>
                                name.StartsWith(prefix, StringComparison.Ordinal));

    private IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            // GetTypes throws rather than returning partial results, which is why both failure
            // paths below exist.
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // One unloadable type must not cost us every other entity in the assembly.
            _logger.LogWarning(
                "Some types in {Assembly} could not be loaded while discovering entities; continuing with the {Count} that could.",
                assembly.GetName().Name, ex.Types.Count(t => t != null));
            // The exception's Types array keeps null slots for the types that failed, so they are
            // filtered out here.
            return ex.Types.Where(t => t != null).Select(t => t!);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Assembly {Assembly} could not be scanned for entities. ErrorType: {ErrorType}",
                assembly.GetName().Name, ex.GetType().Name);
            // Any other failure costs only this assembly: discovery carries on with the rest
            // instead of aborting startup.
            return Array.Empty<Type>();
        }
    }
}
