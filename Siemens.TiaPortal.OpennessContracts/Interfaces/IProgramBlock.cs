using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a program block
    /// </summary>
    public interface IProgramBlock : IPlcDataBase
    {
        /// <summary>
        /// Checks if the program block is consistent
        /// </summary>
        /// <returns>True if the program block is consistent</returns>
        bool IsConsistent();

        /// <summary>
        /// Compiles the program block
        /// </summary>
        void Compile();

        /// <summary>
        /// Exports the cross references of the program block to an Excel sheet
        /// </summary>
        /// <param name="targetDirectoryPath">Path of the target directory</param>
        /// <param name="filter">The filter</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
