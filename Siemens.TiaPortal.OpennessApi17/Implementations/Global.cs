/*
 * Creates or attaches to an engineering host, wraps it as a Portal and opens a project or archive
 * in it, preferring a running host over a new one. Logging is set up once by the static
 * constructor before any instance exists, while each instance registers its own assembly resolve
 * handler. Credentials given through SetUmacCredentials are kept statically, so every Portal can
 * answer a protected project's login with them.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// The library's entry: sets up logging and the resolution of the engineering assemblies, and
    /// opens or attaches to the engineering host.
    /// </summary>
    public sealed class Global : MarshalByRefObject, IGlobal
    {
        private ILog _log = LogManager.GetLogger(typeof(Global));

        static Global()
        {
            Logger.Setup();
        }

        public Global()
        {
            // Every new instance adds its handler again to the current application domain.
            AppDomain.CurrentDomain.AssemblyResolve += this.AssemblyResolveEventHandler;
        }

        /// <summary>
        /// The credentials given to the portal when it opens a protected project.
        /// </summary>
        internal static Credentials UmacCredentials { get; private set; }

        public IPortalInfo PortalInfo { get; set; }

        public IPortal OpenPortal(PortalMode portalMode)
        {
            try
            {
                // Any mode other than WithGraphicalUserInterface, AnyUserInterface included,
                // starts a host without a user interface.
                var portal = new Siemens.Engineering.TiaPortal(portalMode == PortalMode.WithGraphicalUserInterface
                    ? TiaPortalMode.WithUserInterface : TiaPortalMode.WithoutUserInterface);
                return new Portal(portal.GetCurrentProcess(), portal, null);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // On failure the error is logged and null is returned, so callers must check the
                // result.
                _log.Error("The portal could not be opened: " + ex.Message);
                return null;
            }
        }

        public IPortal AttachToPortal(PortalMode portalMode)
        {
            try
            {
                // AnyUserInterface takes the first process listed. Otherwise a process fits when
                // its having a user interface matches whether a graphical one was asked for.
                var process = Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(p => portalMode == PortalMode.AnyUserInterface
                    || (p.Mode == TiaPortalMode.WithUserInterface) == (portalMode == PortalMode.WithGraphicalUserInterface));
                return process == null ? null : new Portal(process, process.Attach(), null);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error("The portal could not be attached: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens a project file, or retrieves an archive (".z..." extension) into a folder of its name
        /// beside it, in a running portal or else a new one.
        /// </summary>
        public IProject OpenAttachProject(string projectFilePath, PortalMode portalMode)
        {
            // If no running process fits, a new host is started in the same mode.
            IPortal portal = AttachToPortal(portalMode) ?? OpenPortal(portalMode);
            var file = new FileInfo(projectFilePath);
            if (file.Extension.StartsWith(".z", StringComparison.OrdinalIgnoreCase))
            {
                // "Plant.zap17" is retrieved into a "Plant" folder beside it. Because
                // deleteExisting is false here, a non-empty folder of that name makes
                // RetrieveArchive throw.
                return portal.RetrieveArchive(Path.Combine(file.DirectoryName, Path.GetFileNameWithoutExtension(file.Name)), file.FullName, false);
            }
            return portal.OpenProject(file.FullName);
        }

        public void SetUmacCredentials(string userName, string userPassword, UmacUserMode userType)
        {
            var password = BasicHelper.ToSecureString(userPassword);
            // The password is made read-only before it is stored, and a null password gives an
            // empty one. Each call replaces the credentials kept before.
            password.MakeReadOnly();
            UmacCredentials = new Credentials { UserName = userName, Password = password, UserMode = userType };
        }

        public void SetLogPath(string logFileFullPath)
        {
            Logger.ChangeLogDirectory(logFileFullPath);
        }

        public void DisableConsoleAppenders()
        {
            Logger.DisableConsoleAppenders();
        }

        public void EnableConsoleAppenders()
        {
            Logger.EnableConsoleAppenders();
        }
    }
}
