// Stand-in for the framework's connection helper (FinMongoDbDataContext.Helper), which no registry
// serves: the connection string comes from a setting.
namespace FinMongoDbDataContext.Helper;

public static class MongoConnectionSettings
{
    /// <summary>
    /// The environment variable that names the server; unset, the stand-in server on loopback.
    /// </summary>
    public const string Variable = "SECURITY_MONGODB_CONNECTION";

    public static string ConnectionString =>
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } value
            ? value
            : "mongodb://localhost:27117/?directConnection=true";
}
