using System;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the TIA Portal
    /// </summary>
    public interface IPortal : IDisposable
    {
        /// <summary>
        /// Gets the process id of the TIA Portal
        /// </summary>
        /// <returns>The process id of the TIA Portal</returns>
        int GetProcessId();

        /// <summary>
        /// Gets a list of available projects on the server
        /// </summary>
        /// <param name="serverAlias">The server identifier</param>
        /// <returns>A list of available project names</returns>
        IReadOnlyList<string> GetServerProjectNames(string serverAlias);

        /// <summary>
        /// Creates a local session from a session on a server
        /// </summary>
        /// <param name="serverIdentifier">The identifier of the server</param>
        /// <param name="projectName">The name of the serverside project</param>
        /// <param name="sessionName">The name of the session the the project will be accessible under</param>
        /// <param name="sessionDirectory">the directory of the session relative to the temporary session directory.</param>
        /// <param name="exclusive">Meta tag value. Not used since server project view is obsolete.</param>
        /// <returns>The path of the session mirror</returns>
        string CreateLocalSession(string serverIdentifier, string projectName, string sessionName, string sessionDirectory, bool exclusive = true);

        /// <summary>
        /// Opens the TIA Portal project file specified by the given path
        /// </summary>
        /// <param name="projectFilePath">The project file path</param>
        /// <param name="serverProjectView">Meta tag value. Not used since server project view is obsolete.</param>
        /// <returns>The opened project</returns>
        IProject OpenProject(string projectFilePath, bool serverProjectView = false);

        /// <summary>
        /// Creates a copy of given TIA Portal project in the target directory and opens it
        /// </summary>
        /// <param name="projectFilePath">The TIA Portal project file path</param>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="deleteExistingProject">Deletes existing project on the target path</param>
        /// <returns>The opened project</returns>
        IProject OpenProjectWithCopy(string projectFilePath, string targetDirectoryPath, bool deleteExistingProject);

        /// <summary>
        /// Retrieves the given TIA Portal project archive file and opens it
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="archiveFilePath">The archive file path</param>
        /// <param name="deleteExistingProject">Deletes existing project on the target path</param>
        /// <returns>The opened project</returns>
        IProject RetrieveArchive(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject);

        /// <summary>
        /// Creates an empty TIA Portal project in a subdirectory with specified name of the target directory
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="projectName">The project name</param>
        /// <param name="deleteExistingProject">Deletes existing project on the target path</param>
        /// <returns>The opened project</returns>
        IProject CreateProject(string targetDirectoryPath, string projectName, bool deleteExistingProject);

        /// <summary>
        /// Gets the opened TIA Portal project
        /// </summary>
        /// <returns>The opened project</returns>
        IProject GetProject();

        /// <summary>
        /// Gets a list of IGlobalLibraries form the global library manager
        /// </summary>
        /// <returns>List of IGlobalLibraries</returns>
        IReadOnlyList<IGlobalLibraryInfo> GetGlobalLibraryInfos();

        /// <summary>
        /// Gets an IGlobalLibrary by name
        /// </summary>
        /// <param name="name">Name of the IGlobalLibrary</param>
        /// <returns>The IGlobalLibrary</returns>
        IGlobalLibrary GetGlobalLibrary(string name);

        /// <summary>
        /// Opens a global library from the global library manager by its filepath
        /// </summary>
        /// <param name="path">The global library filepath</param>
        /// <returns>The global library</returns>
        IGlobalLibrary OpenGlobalLibrary(string path);

        /// <summary>
        /// Creates a copy of given TIA Portal global library in the target directory and opens
        /// it in the global library manager
        /// </summary>
        /// <param name="libraryFilePath">The global library file path</param>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="deleteExistingProject">Deletes existing project on the target path</param>
        /// <returns>The opened global library</returns>
        IGlobalLibrary OpenGlobalLibraryWithCopy(string libraryFilePath, string targetDirectoryPath, bool deleteExistingProject);

        /// <summary>
        /// Retrieves the given TIA Portal project archive file and opens it in the global library manager
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="archiveFilePath">The archive file path</param>
        /// <param name="deleteExistingProject">Deletes existing project on the target path</param>
        /// <returns>The opened library</returns>
        IGlobalLibrary RetrieveArchiveLibrary(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject);

        /// <summary>
        /// Closes the local session and returns the mirror to its former state
        /// </summary>
        void CloseLocalSession();

        /// <summary>
        /// Commits local session to source and closes local session <br />
        /// CAUTION: This function can lead to data loss!
        /// </summary>
        /// <param name="comment">Comment that will be added in the history of the archive file. This parameter is not supported in version 15. An empty string should be given on that case.</param>
        /// <returns>Returns the warning count of the committed changes</returns>
        int CloseCommitLocalSession(string comment);

        /// <summary>
        /// Deletes the local session
        /// </summary>
        void DeleteLocalSession();

        /// <summary>
        /// Closes the portal
        /// </summary>
        void ClosePortal();

        /// <summary>
        /// Closes the specified global library and removes it from the global library manager
        /// </summary>
        /// <param name="globalLibraryName">Name of the global library</param>
        void CloseGlobalLibrary(string globalLibraryName);

        /// <summary>
        /// Displays an online fingerprint report window.
        /// </summary>
        /// <param name="mode">The mode, which can be "accessible_nodes" or "conflicting_nodes".</param>
        /// <param name="pcInterface">The interface name, e.g. "\DEVICE\{08A3FC71-09FC-4757-8C34-90D15C8DB6FA}"</param>
        /// <param name="ipAddress">The IP address, e.g. "192.168.110.65"</param>
        void ShowOnlineFingerPrints(string mode, string pcInterface, string ipAddress);

        /// <summary>
        /// Returns a list of history servers from a source control system.
        /// </summary>
        /// <param name="hostFilter">The host filter.</param>
        /// <returns>List of IProjectServer.</returns>
        IReadOnlyList<IProjectServer> GetProjectServers(string hostFilter);

        /// <summary>
        /// Returns a history server from a source control system.
        /// </summary>
        /// <param name="url">The URL of the history server.</param>
        /// <returns>IProjectServer.</returns>
        IProjectServer GetProjectServer(string url);

        /// <summary>
        /// Shows the upgrader yes/no message box dialog.
        /// </summary>
        /// <param name="projectName">Name of the upgraded project.</param>
        void SetUpgraderLog(string projectName);

        /// <summary>
        /// Detaches the IPortal from its process
        /// </summary>
        void Detach();
    }
}
