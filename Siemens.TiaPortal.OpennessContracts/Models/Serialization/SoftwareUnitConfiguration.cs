namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Name, namespace preset, author and relations are ordered. Comment has no Order, so it is
    /// written before them.
    /// </summary>
    [DataContract(Namespace = "TestNamespace1")]
    public class SoftwareUnitConfiguration
    {
        [DataMember(Order = 1)]
        public string Name;

        [DataMember(Order = 2)]
        public string NamespacePreset;

        [DataMember(Order = 3)]
        public string Author;

        /// <summary>
        /// Relations is not initialized here, so it is null unless it is set or deserialized.
        /// </summary>
        [DataMember(Order = 4)]
        public List<Relation> Relations;

        [DataMember]
        public string Comment;

    }
}
