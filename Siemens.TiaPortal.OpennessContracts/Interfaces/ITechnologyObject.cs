using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a technology object
    /// </summary>
    public interface ITechnologyObject : IPlcDataBase
    {
        /// <summary>
        /// Checks if the technology object is consistent
        /// </summary>
        /// <returns>True if the technology object is consistent</returns>
        bool IsConsistent();

        /// <summary>
        /// Compiles the technology object
        /// </summary>
        void Compile();

        /// <summary>
        /// Exports the cross references of the technology object
        /// to an Excel sheet
        /// </summary>
        /// <param name="targetDirectoryPath">Path of the target directory</param>
        /// <param name="filter">The filter</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
