namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// A type folder of a global library.
    /// </summary>
    public interface ILibraryTypeFolder
    {
        /// <summary>
        /// Returns the display name of the folder. The Find methods search only this level and do
        /// not descend into subfolders. Combine GetFolders with GetTypes to walk the whole tree.
        /// </summary>
        string GetName();

        /// <summary>
        /// Returns the sub folders at given level.
        /// </summary>
        /// <returns></returns>
        IReadOnlyList<ILibraryTypeFolder> GetFolders();

        /// <summary>
        /// Returns the types stored in a specific folder's root.
        /// </summary>
        /// <returns></returns>
        IReadOnlyList<ILibraryType> GetTypes();

        /// <summary>
        /// Get a specific type located in the type folder.
        /// </summary>
        /// <param name="name">The friendly name of the type to search.</param>
        /// <returns></returns>
        ILibraryType FindLibraryType(string name);

        /// <summary>
        /// Find a sub folder at given level.
        /// </summary>
        /// <param name="name">The friendly name of the folder to find.</param>
        /// <returns></returns>
        ILibraryTypeFolder FindFolder(string name);
    }
}
