/*
 * Defines the MongoDB documents for field security: a classification per entity field, a
 * classification-to-feature grant per operation, a version counter, and an audit record of before
 * and after JSON with the resulting version.
 */
using MongoDB.Bson.Serialization.Attributes;
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace MongoDbRepositories.Policy
{
    public class FieldClassification : EntityBase
    {
        /// <summary>
        /// BsonElement fixes each stored element name, so renaming the C# property does not change
        /// what is read or written.
        /// </summary>
        [BsonElement("EntityName")]
        public string? EntityName { get; set; }
        [BsonElement("FieldPath")]
        public string? FieldPath { get; set; }
        /// <summary>
        /// A document without this element leaves Enabled null, which is distinct from an explicit
        /// false.
        /// </summary>
        [BsonElement("Enabled")]
        public bool? Enabled { get; set; }
        [BsonElement("DefaultClassification")]
        public string? DefaultClassification { get; set; }
        [BsonElement("Classification")]
        public string? Classification { get; set; }
    }

    public class FieldClassificationFeature : EntityBase
    {
        [BsonElement("Classification")]
        public string? Classification { get; set; }
        [BsonElement("FeatureId")]
        public string? FeatureId { get; set; }
        /// <summary>
        /// Non-nullable, so a missing element reads as the enum's default value; by default the
        /// driver stores an enum as its number.
        /// </summary>
        [BsonElement("Operation")]
        public FieldOperation Operation { get; set; }
        [BsonElement("EntityName")]
        public string? EntityName { get; set; }
    }

    public class FieldSecurityVersion : EntityBase
    {
        /// <summary>
        /// A long counter, matching the type of ResultingVersion in the audit record.
        /// </summary>
        [BsonElement("Version")]
        public long Version { get; set; }
    }

    public class FieldSecurityAudit : EntityBase
    {
        [BsonElement("ChangeType")]
        public string? ChangeType { get; set; }
        [BsonElement("EntityName")]
        public string? EntityName { get; set; }
        [BsonElement("FieldPath")]
        public string? FieldPath { get; set; }
        [BsonElement("BeforeJson")]
        public string? BeforeJson { get; set; }
        [BsonElement("AfterJson")]
        public string? AfterJson { get; set; }
        [BsonElement("ResultingVersion")]
        public long ResultingVersion { get; set; }
    }
}
