/*
 * Lists the two block-number management modes; AssignmentOfBlockNumbers serializes one of them as
 * its first member.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum BlockNumbersManagementMode
    {
        FixedRange     = 0,
        FSystemManaged = 1
    }
}
