/*
 * Conflict handling choices passed to the global library update methods, with None as the zero
 * default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum ConflictMode
    {
        None = 0,
        CancelIfStructureConflicts = 1,
        RetainStructure = 2,
        UpdateStructure = 3
    }
}
