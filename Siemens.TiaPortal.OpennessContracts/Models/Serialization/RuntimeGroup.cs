/*
 * Data contract for one safety runtime group, listed in
 * SafetyAdministrationConfiguration.RuntimeGroups. No member has an Order, so
 * DataContractSerializer writes them alphabetically, which here matches the declaration order.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "TestNamespace1")]
    public class RuntimeGroup
    {
        #region Data members

        /// <summary>
        /// The nullable FOB integers may be null when not set. MaximumCycleTime and WarnCycleTime
        /// are plain ints and default to 0.
        /// </summary>
        [DataMember]
        public int? FOBCycleTime;

        [DataMember]
        public string FOBEventClass;

        [DataMember]
        public string FOBName;

        [DataMember]
        public int? FOBNumber;

        [DataMember]
        public int? FOBPhaseShift;

        [DataMember]
        public int? FOBPriority;

        [DataMember]
        public string InfoDbName;

        [DataMember]
        public string MainSafetyBlockIDbName;

        [DataMember]
        public string MainSafetyBlockName;

        [DataMember]
        public int MaximumCycleTime;

        [DataMember]
        public string Name;

        [DataMember]
        public string PostProcessingName;

        [DataMember]
        public string PreProcessingName;

        [DataMember]
        public int WarnCycleTime;

        #endregion
    }
}
