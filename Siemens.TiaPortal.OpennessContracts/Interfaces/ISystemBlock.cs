using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for program blocks
    /// </summary>
    public interface ISystemBlock : IPlcDataBase
    {
        /// <summary>
        /// Checks if the system block is consistent
        /// </summary>
        /// <returns>True if the system block is consistent</returns>
        bool IsConsistent();

        /// <summary>
        /// Compiles the system block
        /// </summary>
        void Compile();

        /// <summary>
        /// Exports the cross references of the system block to an Excel sheet
        /// </summary>
        /// <param name="targetDirectoryPath">Path of the target directory</param>
        /// <param name="filter">The filter</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
