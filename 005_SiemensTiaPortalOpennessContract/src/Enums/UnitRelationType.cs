namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum UnitRelationType
    {
        /// <summary>
        /// Kind of object that a Relation points to.
        /// </summary>
        SoftwareUnit = 0,
        NonUnitDB = 1,
        TODB = 2
    }
}
