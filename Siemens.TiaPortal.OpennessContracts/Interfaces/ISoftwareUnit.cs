using System.Collections.Generic;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the software unit of the PLC
    /// </summary>
    public interface ISoftwareUnit : IBaseScripting
    {
        /// <summary>
        /// Gets the name
        /// </summary>
        /// <returns>The name</returns>
        string GetName();

        /// <summary>
        /// Compiles the PLC assigned to the software unit
        /// </summary>
        void Compile();

        /// <summary>
        /// Gets the PLC tag tables of the software unit
        /// </summary>
        /// <returns>List of the PLC tag tables</returns>
        IReadOnlyList<IPlcTagTable> GetPlcTagTables();

        /// <summary>
        /// Gets the program blocks of the software unit
        /// </summary>
        /// <returns>List of the program blocks</returns>
        IReadOnlyList<IProgramBlock> GetProgramBlocks();

        /// <summary>
        /// Gets the system blocks of the software unit
        /// </summary>
        /// <returns>List of the system blocks</returns>
        IReadOnlyList<ISystemBlock> GetSystemBlocks();

        /// <summary>
        /// Gets the user data types of the software unit
        /// </summary>
        /// <returns>List of the user data types</returns>
        IReadOnlyList<IUserDataType> GetUserDataTypes();

        /// <summary>
        /// Gets the external sources of the software unit
        /// </summary>
        /// <returns>List of the external sources</returns>
        IReadOnlyList<IExternalSource> GetExternalSources();

        /// <summary>
        /// Gets a list of named value types
        /// </summary>
        /// <returns>List of named value types.</returns>
        IReadOnlyList<INamedValueType> GetNamedValueTypes();

        /// <summary>
        /// Exports the configuration of the software unit
        /// </summary>
        /// <param name="targetDirectoryPath">Destination folder where the configuration is exported.</param>
        void ExportConfiguration(string targetDirectoryPath);

        /// <summary>
        /// Exports the cross references of the software unit to an Excel sheet
        /// </summary>
        /// <param name="targetDirectoryPath">Path of the target directory</param>
        /// <param name="filter">The filter</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
