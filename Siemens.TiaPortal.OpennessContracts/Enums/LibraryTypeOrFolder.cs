/*
 * Tells whether a library item is a type or a type folder.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum LibraryTypeOrFolder
    {
        LibraryType = 0,
        LibraryTypeFolder = 1
    }
}
