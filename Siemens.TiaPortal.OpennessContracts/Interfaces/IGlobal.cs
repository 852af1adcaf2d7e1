namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Enums;

    /// <summary>
    /// Singleton handling start and end of the connections tot the TiaPortal instance.
    /// Expects an API level from your app to determine whether "hard" Portal version calls will be allowed.
    /// </summary>
    public interface IGlobal
    {
        /// <summary>
        /// Information about the TIA Portal installation used to resolve the engineering assemblies.
        /// </summary>
        IPortalInfo PortalInfo { get; set; }

        /// <summary>
        /// Connects to a TIA Portal V16 and newer instance.
        /// This creates a new TIA Portal instance, which runs in an own Windows process.
        /// The connection to the new TIA Portal instance will be closed if the calling application is closed.
        /// If the connection to the TIA Portal instance shall be interrupted without closing the calling application use <see cref="IPortal.Detach"/>.
        /// <param name="portalMode">Toggle the UI visibility of the portal.</param>
        /// <returns>A new <see cref="IPortal"/> instance or null if an error occurs during startup of the Portal.</returns>
        /// </summary>
        IPortal OpenPortal(PortalMode portalMode);

        /// <summary>
        /// Connects to a TIA Portal V16 and newer instance.
        /// This creates a new TIA Portal instance, which runs in an own Windows process.
        /// The connection to the new TIA Portal instance will be closed if the calling application is closed or <see cref="IPortal.Detach"/> is called.
        /// </summary>
        /// <param name="portalMode">Toggle the UI visibility of the portal.</param>
        /// <returns>A new <see cref="IPortal"/> instance or null if an error occurs during startup of the Portal.</returns>
        IPortal AttachToPortal(PortalMode portalMode);

        /// <summary>
        /// Open/Attach to a project according to the type of the source file passed (either an project or archive file path).
        /// Depends on an open/connected portal.
        /// </summary>
        /// <param name="projectFilePath">Full file path to the project source location.</param>
        /// <param name="portalMode">Toggle the UI visibility of the portal.</param>
        /// <returns>An <see cref="IProject"/> instance of the particular project.</returns>
        IProject OpenAttachProject(string projectFilePath, PortalMode portalMode);

        /// <summary>
        /// Sets the credentials used when accessing SIMATIC User Management Component or SIMATIC User Management Component Plus.
        /// </summary>
        /// <param name="userName">The name of the user used to log into SIMATIC User Management Component or SIMATIC User Management Component Plus. </param>
        /// <param name="userPassword">The password of the user used to log into SIMATIC User Management Component or SIMATIC User Management Component Plus. </param>
        /// <param name="userType">Indicates if the specified credentials are in the scope of the current project or the whole system. </param>
        void SetUmacCredentials(string userName, string userPassword, UmacUserMode userType);

        /// <summary>
        /// Sets the path of the log file if not set, the log file will not be written.
        /// </summary>
        /// <param name="logFileFullPath">Name to the log file location</param>
        void SetLogPath(string logFileFullPath);

        /// <summary>
        /// Disables all appenders of the type ColoredConsoleAppender and ConsoleAppender during an active openness session.
        /// </summary>
        void DisableConsoleAppenders();

        /// <summary>
        /// Enables all appenders of the type ColoredConsoleAppender and ConsoleAppender during an active openness session.
        /// </summary>
        void EnableConsoleAppenders();
    }
}
