using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a user data type
    /// </summary>
    public interface IUserDataType : IPlcDataBase
    {
        /// <summary>
        /// Checks if the user data type is consistent
        /// </summary>
        /// <returns>True if the user data type is consistent</returns>
        bool IsConsistent();

        /// <summary>
        /// Compiles the user data type
        /// </summary>
        void Compile();

        /// <summary>
        /// Exports the cross references of the user data type to an Excel sheet
        /// </summary>
        /// <param name="targetDirectoryPath">Path of the target directory</param>
        /// <param name="filter">The filter</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
