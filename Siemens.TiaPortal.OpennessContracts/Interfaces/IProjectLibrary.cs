namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the project library
    /// </summary>
    public interface IProjectLibrary
    {
        /// <summary>
        /// Gets the library type folder in which "ProjectLibraryTypes" can be created. E.g. FB, FC, UDT from PLC.
        /// </summary>
        /// <returns>Library type folder.</returns>
        ILibraryTypeFolder GetTypeFolder();
    }
}
