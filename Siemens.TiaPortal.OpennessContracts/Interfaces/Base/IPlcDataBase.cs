using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Represents a part of the tiaportal project
    /// </summary>
    public interface IPlcDataBase : IBaseScripting
    {
        /// <summary>
        /// Exports the part of the TIAPortal project in the specified format. This can be overriden by the scripting object within a rule file
        /// </summary>
        /// <param name="format">The format of the target file</param>
        /// <param name="targetDirectoryPath">The target directory path of the file</param>
        /// <param name="exportOptions">The export options</param>
        /// <param name="keepFolderStructure">Keeps the folder structure on export if true</param>
        void Export(ExportFormats format, string targetDirectoryPath, ExportOptions exportOptions, bool keepFolderStructure);

        /// <summary>
        /// Gets the name
        /// </summary>
        /// <returns>The name</returns>
        string GetName();

        /// <summary>
        /// Deletes this part of the portal project
        /// </summary>
        void Delete();
    }
}
