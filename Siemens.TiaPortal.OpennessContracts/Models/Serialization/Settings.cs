/*
 * Data contract for the safety settings nested in SafetyAdministrationConfiguration.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "TestNamespace1")]
    public class Settings
    {
        #region Data members

        /// <summary>
        /// The first three flags are IsRequired, so deserializing data that lacks any of them
        /// throws a SerializationException.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public bool ActivationOfFChangeHistory;

        [DataMember(Order = 2, IsRequired = true)]
        public bool CreateDriverInstanceDataBlocksWithoutPrefix;

        [DataMember(Order = 3, IsRequired = true)]
        public bool SafetyModeCanBeDisabled;

        [DataMember(Order = 4)]
        public string SafetySystemVersionValue;

        /// <summary>
        /// Nullable flags stay null when not set, unlike the three required flags.
        /// </summary>
        [DataMember(Order = 5)]
        public bool? EnableConsistentUploadFromFCpu;

        [DataMember(Order = 6)]
        public bool? EnableFCommunicationIdTag;

        [DataMember(Order = 7)]
        public AssignmentOfBlockNumbers AssignmentOfBlockNumbers;

        #endregion
    }
}
