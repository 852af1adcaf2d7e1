/*
 * Data contract, serialized as ReferenceObject, for one referenced object together with the
 * locations where it is referenced.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Name = "ReferenceObject", Namespace = "TestNamespace1")]
    public class CrossReferenceReferenceObject
    {
        #region Constructors

        /// <summary>
        /// Locations starts as an empty list, so code that builds this object can add entries
        /// without a null check. DataContractSerializer does not run constructors when
        /// deserializing, so a deserialized instance lacking the member keeps null.
        /// </summary>
        public CrossReferenceReferenceObject() => Locations = new List<CrossReferenceLocation>();

        #endregion

        #region Data members

        [DataMember(Order = 1)]
        public string Address;

        [DataMember(Order = 2)]
        public string Device;

        [DataMember(Order = 3)]
        public string Name;

        [DataMember(Order = 4)]
        public string Path;

        [DataMember(Order = 5)]
        public string TypeName;

        [DataMember(Order = 6)]
        public UnderlyingObject UnderlyingObject;

        [DataMember(Order = 7)]
        public List<CrossReferenceLocation> Locations;

        #endregion
    }
}
