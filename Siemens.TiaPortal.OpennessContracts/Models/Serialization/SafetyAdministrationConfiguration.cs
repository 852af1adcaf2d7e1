/*
 * Data contract for a safety administration configuration: a password flag, an offline serial
 * number, Settings with its block number assignment, and the runtime groups.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "TestNamespace1")]
    public class SafetyAdministrationConfiguration
    {
        #region Constructors

        /// <summary>
        /// Builds the full nested graph so that nested values can be set directly. Settings must be
        /// created before its AssignmentOfBlockNumbers member is assigned, or that line would throw
        /// NullReferenceException.
        /// </summary>
        public SafetyAdministrationConfiguration()
        {
            Settings                              = new Settings();
            Settings.AssignmentOfBlockNumbers     = new AssignmentOfBlockNumbers();
            RuntimeGroups = new List<RuntimeGroup>();
        }

        #endregion

        #region Data members

        [DataMember(Order = 1)]
        public bool IsSafetyOfflineProgramPasswordSet;

        [DataMember(Order = 2)]
        public string OfflineSerialNumber;

        [DataMember(Order = 3)]
        public Settings Settings;

        [DataMember(Order = 4)]
        public List<RuntimeGroup> RuntimeGroups;

        #endregion
    }
}
