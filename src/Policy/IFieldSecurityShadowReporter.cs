/*
 * Reports read masks per entity type and decides, from the operation and the count of denied
 * fields, whether to report.
 */
using System;
using MongoDbRepositories.Fields;

namespace MongoDbRepositories.Policy;

public interface IFieldSecurityShadowReporter
{
    void ReportRead(Type entityType, in FieldMask mask);

    bool ShouldReport(Type entityType, FieldOperation operation, int deniedCount);
}
