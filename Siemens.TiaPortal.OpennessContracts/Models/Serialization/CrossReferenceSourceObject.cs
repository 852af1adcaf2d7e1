/*
 * Data contract, serialized as SourceObject, for one node in a cross-reference tree. Children
 * nests further source objects recursively, and References holds the objects this node refers to,
 * each with its own locations.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Name = "SourceObject", Namespace = "TestNamespace1")]
    public class CrossReferenceSourceObject
    {
        #region Constructors

        /// <summary>
        /// Both lists start empty for instances built in code. Deserialized instances skip this
        /// constructor, so a member absent from the data stays null.
        /// </summary>
        public CrossReferenceSourceObject()
        {
            Children = new List<CrossReferenceSourceObject>();
            References = new List<CrossReferenceReferenceObject>();
        }

        #endregion

        #region Data members
        [DataMember(Order = 1)]
        public string Name;

        [DataMember(Order = 2)]
        public string Address;

        [DataMember(Order = 3)]
        public string Device;

        [DataMember(Order = 4)]
        public string Path;

        [DataMember(Order = 5)]
        public string TypeName;

        [DataMember(Order = 6)]
        public UnderlyingObject UnderlyingObject;

        /// <summary>
        /// Recursive member: the tree is as deep as the data makes it.
        /// </summary>
        [DataMember(Order = 7)]
        public List<CrossReferenceSourceObject> Children;

        [DataMember(Order = 8)]
        public List<CrossReferenceReferenceObject> References;

        #endregion
    }
}
