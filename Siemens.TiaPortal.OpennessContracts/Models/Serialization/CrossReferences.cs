namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Name = "CrossReferences", Namespace = "TestNamespace1")]
    public class CrossReferences
    {
        #region Constructors

        /// <summary>
        /// Sources starts empty for callers that construct it. DataContractSerializer skips
        /// constructors on deserialization, so Sources can still be null then.
        /// </summary>
        public CrossReferences() => Sources = new List<CrossReferenceSourceObject>();

        #endregion

        #region Data members

        /// <summary>
        ///     Name shouldn't be changed because this property is needed for deserialization without typename.
        /// </summary>
        [DataMember]
        public List<CrossReferenceSourceObject> Sources;

        #endregion
    }
}
