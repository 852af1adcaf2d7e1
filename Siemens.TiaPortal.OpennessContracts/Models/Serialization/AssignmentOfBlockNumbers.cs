/*
 * Data contract holding the block number management mode and the From/To bounds for DB, FB and FC
 * numbers, serialized in the Order values given.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    using System.Runtime.Serialization;
    using OpennessContracts.Enums;

    [DataContract(Namespace = "TestNamespace1")]
    public class AssignmentOfBlockNumbers
    {
        #region Data members

        [DataMember(Order = 1)]
        public BlockNumbersManagementMode ManagementMode;

        /// <summary>
        /// Each bound is a ushort, so its value lies between 0 and 65535.
        /// </summary>
        [DataMember(Order = 2)]
        public ushort FromDB;

        [DataMember(Order = 3)]
        public ushort FromFB;

        [DataMember(Order = 4)]
        public ushort FromFC;

        [DataMember(Order = 5)]
        public ushort ToDB;

        [DataMember(Order = 6)]
        public ushort ToFB;

        [DataMember(Order = 7)]
        public ushort ToFC;

        #endregion
    }
}
