namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum CrossReferenceFilter
    {
        /// <summary>
        /// Filter for cross reference exports.
        /// </summary>
        AllObjects = 0,
        ObjectsWithReferences = 1,
        ObjectsWithoutReferences = 2,
        UnusedObjects = 3
    }
}
