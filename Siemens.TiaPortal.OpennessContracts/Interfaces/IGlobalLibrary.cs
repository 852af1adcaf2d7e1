namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System.IO;
    using Base;
    using Enums;

    /// <summary>
    /// A global library object located anywhere in the file system.
    /// </summary>
    public interface IGlobalLibrary : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Returns the display name of the librry itself if opened in the Gui.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Returns the author name of the library.
        /// </summary>
        /// <returns></returns>
        string GetAuthor();

        /// <summary>
        /// Returns the modification state of the library.
        /// </summary>
        /// <returns>True, if the library is dirty.</returns>
        bool IsModified();

        /// <summary>
        /// Returns, whether the library is set readonly.
        /// </summary>
        /// <returns></returns>
        bool IsReadOnly();

        /// <summary>
        /// Retrieve the location of the library information file.
        /// </summary>
        /// <returns></returns>
        FileInfo GetPath();

        /// <summary>
        /// Retrieve all type information of a library.
        /// </summary>
        /// <returns></returns>
        ILibraryTypeFolder GetTypeFolder();

        /// <summary>
        /// Update the version of a type in all global libraries where the type is used as master copy. Only master copies in the same project as the type are updated.
        /// Update: All instances of the type are updated.
        /// </summary>
        /// <param name="typeName">The type name in the library.</param>
        /// <param name="libraryName">To update all global libraries within the same server project the libraryName may be null or empty.</param>
        /// <param name="updateMode">Updates for <see cref="ILibraryType"/> master copies are performed according to the updateMode defined.</param>
        /// <param name="deleteMode">For missing objects in the master copy in the updated library handling is adapted as given by deleteMode.</param>
        /// <param name="conflictMode">The master copy update may define some handling of conflicts in the future. For now no handling is defined.</param>
        void UpdateLibrary(string typeName, string libraryName, UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode);

        /// <summary>
        /// Update the version of all to the library instantiated types.
        /// Same as <see cref="IGlobalLibrary.UpdateLibrary(string, string, UpdateMode, DeleteMode, ConflictMode)"/>, but for all list entries as return by <see cref="IGlobalLibrary.GetTypeFolder"/>.
        /// </summary>
        /// <param name="updateMode">Updates for <see cref="ILibraryType"/> master copies are performed according to the updateMode defined.</param>
        /// <param name="deleteMode">For missing objects in the master copy in the updated library handling is adapted as given by deleteMode.</param>
        /// <param name="conflictMode">The master copy update may define some handling of conflicts in the future. For now no handling is defined.</param>
        void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode);

        /// <summary>
        /// Stores the library at the location provided at creation. If no location is provided the library will be stored in the users local library folder.
        /// </summary>
        void Save();

        /// <summary>
        /// Archive the complete library structure as open in the engineering tool.
        /// </summary>
        /// <param name="targetDirectoryPath">Storage location of the archive.</param>
        /// <param name="archiveName">Name of the archive (may include '.zip' extension).</param>
        /// <param name="deleteExistingArchive">Determines whether an existing archive with the same name shall be deleted.</param>
        void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive);
    }
}
