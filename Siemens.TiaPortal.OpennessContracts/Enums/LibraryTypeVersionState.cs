/*
 * States returned by ILibraryTypeVersion.GetState, with Commited as the zero default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum LibraryTypeVersionState
    {
        Commited = 0,
        InWork = 1
    }
}
