/*
 * Selects which objects a cross-reference export includes, with AllObjects as the zero default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum CrossReferenceFilter
    {
        AllObjects = 0,
        ObjectsWithReferences = 1,
        ObjectsWithoutReferences = 2,
        UnusedObjects = 3
    }
}
