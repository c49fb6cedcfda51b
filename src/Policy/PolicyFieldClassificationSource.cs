/*
 * Answers field classification lookups from the current tenant's policy snapshot. The tenant comes
 * from the security context on each call. With no usable tenant there is no snapshot, so
 * GetClassification returns null and GetConfiguredFieldPaths returns an empty collection.
 */
using MongoDbRepositories.Fields;
using SeliseBlocks.Genesis.Framework.Infrastructure;

namespace MongoDbRepositories.Policy
{
    public class PolicyFieldClassificationSource : IFieldClassificationSource
    {
        private readonly IFieldPolicyStore _policyStore;
        private readonly ISecurityContextProvider _securityContextProvider;

        public PolicyFieldClassificationSource(IFieldPolicyStore policyStore, ISecurityContextProvider securityContextProvider)
        {
            _policyStore = policyStore;
            _securityContextProvider = securityContextProvider;
        }

        public string? GetClassification(string entityName, string fieldPath)
        {
            return Snapshot()?.GetConfiguredClassification(entityName, fieldPath);
        }

        public IReadOnlyCollection<string> GetConfiguredFieldPaths(string entityName)
        {
            return Snapshot()?.GetConfiguredFieldPaths(entityName) ?? Array.Empty<string>();
        }

        private FieldPolicySnapshot? Snapshot()
        {
            string tenantId;
            try
            {
                SecurityContext securityContext = _securityContextProvider.GetSecurityContext();
                tenantId = securityContext.TenantId;
            }
            catch (Exception)
            {
                // Any failure to read the security context is treated as having no tenant, not as
                // an error.
                return null;
            }

            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return null;
            }

            // The lookup has usually completed already, so the synchronous path is the usual one.
            ValueTask<FieldPolicySnapshot?> snapshot = _policyStore.GetAsync(tenantId);
            // A completed ValueTask is read directly. Otherwise the calling thread blocks until
            // the store finishes, and a fault from the store is rethrown here.
            return snapshot.IsCompletedSuccessfully ? snapshot.Result : snapshot.AsTask().GetAwaiter().GetResult();
        }
    }
}
