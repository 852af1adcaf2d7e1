/*
 * Data contract linking a software unit relation to a related object name and the relation type.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;
    using Enums;

    [DataContract(Namespace = "TestNamespace1")]
    public class Relation
    {
        [DataMember]
        public string RelatedObject;

        [DataMember]
        public UnitRelationType RelationType;
    }
}
