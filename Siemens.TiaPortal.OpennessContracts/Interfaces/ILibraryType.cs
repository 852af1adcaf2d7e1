namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Base;

    /// <summary>
    /// The type of a global library, contained in the type folder.
    /// </summary>
    public interface ILibraryType : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// The type name.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// The type author name.
        /// </summary>
        /// <returns></returns>
        string GetAuthor();

        /// <summary>
        /// The guid, necessary to uniquely identify a particular type.
        /// </summary>
        /// <returns></returns>
        Guid GetGuid();

        /// <summary>
        /// Retrieve a collection of all versions of a type contained in a library.
        /// </summary>
        /// <returns></returns>
        IReadOnlyList<ILibraryTypeVersion> GetVersions();

        /// <summary>
        /// Find the type instance having a specific version.
        /// </summary>
        /// <param name="versionNumber">The version number must match the pattern 'n.n', where n is a positive integer number.</param>
        /// <returns></returns>
        ILibraryTypeVersion FindVersion(string versionNumber);
    }
}
