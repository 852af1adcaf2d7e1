/*
 * Data contract for one place where a cross-referenced object is used. Serialized data carries the
 * contract name Location, not the class name.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;

    [DataContract(Name = "Location", Namespace = "TestNamespace1")]
    public class CrossReferenceLocation
    {
        #region Data members

        /// <summary>
        /// All members are strings serialized in Order 1 to 8, so a new member needs a new Order
        /// value to keep the existing positions.
        /// </summary>
        [DataMember(Order = 1)]
        public string Access;

        [DataMember(Order = 2)]
        public string Address;

        [DataMember(Order = 3)]
        public string Name;

        [DataMember(Order = 4)]
        public string ReferenceLocation;

        [DataMember(Order = 5)]
        public string ReferenceType;

        [DataMember(Order = 6)]
        public string ReferencedAs;

        [DataMember(Order = 7)]
        public string ReferencedAsName;

        [DataMember(Order = 8)]
        public string TypeName;

        #endregion
    }
}
