using System.Collections.Generic;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the TIA portal project
    /// </summary>
    public interface IProject : IBaseScripting
    {
        /// <summary>
        /// Gets the associated Portal
        /// </summary>
        /// <returns>The portal</returns>
        IPortal GetPortal();

        /// <summary>
        /// Saves the project
        /// </summary>
        void Save();

        /// <summary>
        /// Closes the project
        /// </summary>
        void Close();

        /// <summary>
        /// Activates or deactivates the simulation support depending on license requirements
        /// </summary>
        /// <param name="value">The value</param>
        void SetSimulationSupport(bool value);

        /// <summary>
        /// Saves the project as zipped archieve at a specific location
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory where the archive is saved</param>
        /// <param name="archiveName">The archive name</param>
        /// <param name="deleteExistingArchive">Deletes existing archive on the target path</param>
        /// <returns>The archive file path</returns>
        string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive);

        /// <summary>
        /// Saves the project in a subdirectpory of the specified directory under a new name
        /// </summary>
        /// <param name="targetDirectoryPath">The parent directory of the new project</param>
        /// <param name="projectName">The name of the new project</param>
        string SaveAs(string targetDirectoryPath, string projectName);

        /// <summary>
        /// Exports all caxdata
        /// </summary>
        /// <param name="exportFilePath">The export file path</param>
        /// <param name="logFilePath">The log file path</param>
        /// <returns>True on success</returns>
        bool ExportCaxData(string exportFilePath, string logFilePath);

        /// <summary>
        /// Imports caxdata
        /// </summary>
        /// <param name="importFilePath">The import file path</param>
        /// <param name="logFilePath">The log file path</param>
        /// <returns>True on success</returns>
        bool ImportCaxData(string importFilePath, string logFilePath);

        /// <summary>
        /// Opens the topology editor
        /// </summary>
        void OpenTopologyEditor();

        /// <summary>
        /// Opens the network editor
        /// </summary>
        void OpenNetworkEditor();

        /// <summary>
        /// Saves the updated web generation for the blocks of the plcs
        /// </summary>
        void WebBlockGenerate();

        /// <summary>
        /// Upgrades the hardware configuration
        /// </summary>
        /// <param name="fullUpgrade">Full or partial hardware upgrade</param>
        void UpgradeHardware(bool fullUpgrade);

        /// <summary>
        /// Generates a new SiVArc function
        /// </summary>
        void SiVArcFunctionGenerate();

        /// <summary>
        /// Updates the project with module specific description
        /// </summary>
        void UpdateModuleDescription();

        /// <summary>
        /// Gets the plcs of the project
        /// </summary>
        /// <returns>List of plcs</returns>
        IReadOnlyList<IPlc> GetPlcs();

        /// <summary>
        /// Gets the HMIs of the project
        /// </summary>
        /// <returns>List of HMIs</returns>
        IReadOnlyList<IHmi> GetHmis();

        /// <summary>
        /// Gets the application tests of the project
        /// </summary>
        /// <returns>List of application tests</returns>
        IReadOnlyList<IApplicationTest> GetApplicationTests();

        /// <summary>
        /// Gets the system tests of the project
        /// </summary>
        /// <returns>List of system tests</returns>
        IReadOnlyList<ISystemTest> GetSystemTests();

        /// <summary>
        /// Gets the rule sets of the project
        /// </summary>
        /// <returns>List of rule sets</returns>
        IReadOnlyList<IRuleSet> GetRuleSets();

        /// <summary>
        /// Gets the project library
        /// </summary>
        /// <returns>The project library</returns>
        IProjectLibrary GetProjectLibrary();

        /// <summary>
        /// Activates or deactivates the virtual PLC simulation support depending on license requirements
        /// </summary>
        /// <param name="value">The value</param>
        void SetVirtualPlcSupport(bool value);

        /// <summary>
        /// Import the unified machine access details from a cfg file.
        /// </summary>
        /// <param name="importFilePath">The import file path.</param>
        /// <param name="secret">The secret.</param>
        /// <param name="secretEnvValueName">Name of the secret env value.</param>
        /// <returns>ReturnCode.</returns>
        ReturnCode ImportUmacUmcConfig(string importFilePath, string secret, string secretEnvValueName);

        /// <summary>
        /// Export the unified machine access details to a cfg file.
        /// </summary>
        /// <param name="exportFilePath">The export file path.</param>
        void ExportUmacUmcConfig(string exportFilePath);

        /// <summary>
        /// Encrypts the umac umc config file after export or import.
        /// </summary>
        /// <param name="umacConfigPath">The umac config path.</param>
        /// <param name="secret">The secret.</param>
        /// <param name="secretEnvValueName">Name of the secret env value.</param>
        /// <returns>The SHA256 value.</returns>
        string EncryptUmacUmcConfig(string umacConfigPath, string secret, string secretEnvValueName);

        /// <summary>
        /// Export the project's password policy to a XML file.
        /// </summary>
        /// <param name="exportFilePath">The export file path.</param>
        void ExportPasswordPolicy(string exportFilePath);

        /// <summary>
        /// Import the project's password policy from a XML file.
        /// </summary>
        /// <param name="importFilePath">The import file path.</param>
        void ImportPasswordPolicy(string importFilePath);

        /// <summary>
        /// Deletes the entire project.
        /// </summary>
        void Delete();

        /// <summary>
        /// Opens a transaction which groups any modifications done within the given project in the archieve history.
        /// <para>*******************************************************************************</para>
        /// <para>* Attention. Breaking change in V17. Missing additional argument added now.</para>
        /// <para>*******************************************************************************</para>
        /// </summary>
        /// <param name="undoText">Text that will be added to the history.</param>
        /// <param name="dialogText">Text that will be shown in the project history dialog box.</param>
        void StartTransaction(string undoText, string dialogText);

        /// <summary>
        /// Closes the last transaction which groups any changes done so far in the
        /// current transaction.
        /// </summary>
        /// <param name="rollback">
        /// <c>True</c> if the transaction shall not be committed.
        /// <c>False</c> if the transaction shall be comitted.
        /// </param>
        void EndTransaction(bool rollback);

        /// <summary>
        /// [Reserved for internal use]
        /// Updates the text that is displayed within the history dialog box.
        /// </summary>
        /// <param name="dialogText">Text that will be shown in the project history dialog box.</param>
        void UpdateTransaction(string dialogText);
    }
}
