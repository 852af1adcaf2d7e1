namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System;
    using Base;
    using Enums;

    /// <summary>
    /// A type based on global library.
    /// </summary>
    public interface ILibraryTypeVersion : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// The author name of the type version.
        /// </summary>
        /// <returns></returns>
        string GetAuthor();

        /// <summary>
        /// The guid, necessary to uniquely identify a particular type version.
        /// </summary>
        /// <returns></returns>
        Guid GetGuid();

        /// <summary>
        /// The version number of a particular version of a library.
        /// </summary>
        /// <returns></returns>
        Version GetVersionNumber();

        /// <summary>
        /// The last modification date of a type version.
        /// </summary>
        /// <returns></returns>
        DateTime GetModifiedDate();

        /// <summary>
        /// The state of the type version: committed or in work.
        /// </summary>
        /// <returns></returns>
        LibraryTypeVersionState GetState();

        /// <summary>
        /// The parent type of a type version.
        /// </summary>
        /// <returns></returns>
        ILibraryType GetTypeObject();
    }
}
