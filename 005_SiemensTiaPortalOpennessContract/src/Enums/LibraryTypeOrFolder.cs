namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum LibraryTypeOrFolder
    {
        /// <summary>
        /// Tells a library type apart from a type folder.
        /// </summary>
        LibraryType = 0,
        LibraryTypeFolder = 1
    }
}
