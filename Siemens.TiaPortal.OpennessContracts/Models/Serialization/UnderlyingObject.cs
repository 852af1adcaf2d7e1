/*
 * Data contract pairing a type string with a name, used by cross-reference source and reference
 * objects.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "TestNamespace1")]
    public class UnderlyingObject
    {
        #region Data members

        [DataMember]
        public string Type;

        [DataMember]
        public string Name;

        #endregion
    }
}
