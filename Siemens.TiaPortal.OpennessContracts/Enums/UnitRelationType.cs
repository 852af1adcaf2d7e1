/*
 * Kinds of object that a software unit relation points at, serialized in Relation.RelationType.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum UnitRelationType
    {
        SoftwareUnit = 0,
        NonUnitDB = 1,
        TODB = 2
    }
}
