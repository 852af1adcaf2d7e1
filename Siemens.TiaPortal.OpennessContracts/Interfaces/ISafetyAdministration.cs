using System;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the safety administration
    /// </summary>
    public interface ISafetyAdministration
    {
        /// <summary>
        /// Determines whether the offline safety program is logged on or not (main and failsafe).
        /// </summary>
        /// <returns><c>true</c> if logged on; otherwise <c>false</c>.</returns>
        bool IsLoggedOnToSafetyOfflineProgram();

        /// <summary>
        /// Determines whether the offline safety program is password protected or not.
        /// </summary>
        /// <returns><c>true</c> if program is password protected; otherwise <c>false</c>.</returns>
        bool IsSafetyOfflineProgramPasswordSet();

        /// <summary>
        /// Gets the serial number of the safety offline program.
        /// </summary>
        /// <returns>GUID as string.</returns>
        string GetOfflineSerialNumber();
        /// <summary>
        /// Exports the safety configuration and opens a project window to select a destination directory.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path.</param>
        void ExportConfig(string targetDirectoryPath);

        /// <summary>
        /// Imports the safety configuration from an import root directory.
        /// </summary>
        /// <param name="importRootDirectory">The import root directory.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if safety cpu is in RUN or compatibility mode does not match.
        /// </exception>
        void ImportConfig(string importRootDirectory);
    }
}
