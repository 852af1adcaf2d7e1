/*
 * Holds one engineering host with its process and, optionally, one local multiuser session, and
 * turns their projects, libraries and project servers into wrapper objects. Every member that
 * reaches the host goes through Host, so after Detach or ClosePortal such calls throw
 * OpennessAccessException. The session field is checked against the host's list on each use
 * through Session. Methods that copy or retrieve first prepare their target directory with
 * PrepareTarget, which refuses or clears a non-empty directory. Host errors are logged and
 * rethrown, while exceptions raised here pass through unlogged because the catch filters take only
 * engineering errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.Engineering.Multiuser;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Wraps a portal process: its projects, global libraries and multiuser sessions. Engineering
    /// errors are rethrown as OpennessAccessException carrying the trimmed message.
    /// </summary>
    public sealed class Portal : MarshalByRefObject, IPortal
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(Portal));

        /// <summary>
        /// Fixed for the wrapper's life; it gives the process id and the mode passed on to every
        /// wrapped project.
        /// </summary>
        private readonly TiaPortalProcess _process;

        /// <summary>
        /// Set to null by ClosePortal and Detach, after which Host refuses further use.
        /// </summary>
        private Siemens.Engineering.TiaPortal _portal;

        /// <summary>
        /// Set by CreateLocalSession and cleared by the close, commit, delete and detach methods;
        /// it may be null from the start.
        /// </summary>
        private LocalSession _session;

        /// <summary>
        /// The process and the host are required; the session may be null, as Global passes it.
        /// </summary>
        internal Portal(TiaPortalProcess process, Siemens.Engineering.TiaPortal portal, LocalSession session)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
            _portal = portal ?? throw new ArgumentNullException(nameof(portal));
            _session = session;
        }

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so a proxy to it stays
        /// valid while the domain lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetProcessId"/>
        public int GetProcessId()
        {
            return _process.Id;
        }

        /// <summary>
        /// The engineering host; a detached or closed portal has none.
        /// </summary>
        private Siemens.Engineering.TiaPortal Host => _portal ?? throw new OpennessAccessException("The portal is detached.");

        /// <summary>
        /// The local session while the engineering host still lists it: it may have been closed
        /// through another portal or through its project.
        /// </summary>
        private LocalSession Session => Host.LocalSessions.Contains(_session) ? _session : null;

        private IProject Wrap(Siemens.Engineering.Project project)
        {
            // Projects opened, retrieved or created here carry no session; only GetProject passes
            // the local session on.
            return new Project(_process.Mode, null, project);
        }

        /// <summary>
        /// Fills the credentials asked for by a protected project from Global.SetUmacCredentials.
        /// </summary>
        private static void GiveCredentials(UmacCredentials credentials)
        {
            // The credentials are read at each login, so a later Global.SetUmacCredentials call
            // takes effect for the next project opened.
            var kept = Global.UmacCredentials;
            if (kept != null)
            {
                credentials.Name = kept.UserName;
                credentials.Password = kept.Password;
                // Any user mode other than Global maps to a project user.
                credentials.Type = kept.UserMode == UmacUserMode.Global ? UmacUserType.Global : UmacUserType.Project;
            }
        }

        /// <summary>
        /// Makes room for a copy in the target directory: an existing one is deleted when allowed.
        /// </summary>
        private static DirectoryInfo PrepareTarget(string targetDirectoryPath, bool deleteExisting)
        {
            var target = new DirectoryInfo(targetDirectoryPath);
            // A missing or empty directory is returned untouched; only a non-empty one needs the
            // permission to delete.
            if (target.Exists && target.EnumerateFileSystemInfos().Any())
            {
                if (!deleteExisting)
                {
                    throw new InvalidOperationException("The directory " + target.FullName + " already exists.");
                }
                // The delete is recursive, so the whole old copy goes, and the returned
                // DirectoryInfo then names a directory that no longer exists.
                target.Delete(true);
            }
            return target;
        }

        private static string CopyInto(string filePath, string targetDirectoryPath, bool deleteExisting)
        {
            var source = new FileInfo(filePath);
            if (!source.Exists)
            {
                throw new FileNotFoundException(null, filePath);
            }
            // The file's whole folder is copied, not only the file. "dir/Proj/Proj.ap17" copied to
            // "target" gives "target/Proj" with the same subfolders, and the path returned is
            // "target/Proj/Proj.ap17".
            var target = PrepareTarget(Path.Combine(targetDirectoryPath, source.Directory.Name), deleteExisting);
            foreach (var file in source.Directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var copy = new FileInfo(Path.Combine(target.FullName, Path.GetRelativePath(source.DirectoryName, file.FullName)));
                copy.Directory.Create();
                // CopyTo does not overwrite, which relies on PrepareTarget having left the target
                // empty or absent.
                file.CopyTo(copy.FullName);
            }
            return Path.Combine(target.FullName, source.Name);
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetServerProjectNames"/>
        public IReadOnlyList<string> GetServerProjectNames(string serverAlias)
        {
            try
            {
                return FindServer(serverAlias).GetServerProjects();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only the trimmed message of the engineering error is carried over to the new
                // exception.
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        private Siemens.Engineering.Multiuser.ProjectServer FindServer(string identifier)
        {
            // A server is found by its name or by a URL whose host and port match, and the first
            // one that fits wins. An unknown one throws, and that exception reaches the caller
            // unlogged.
            return Host.ProjectServers.FirstOrDefault(s => s.ServerName == identifier || Matches(s, identifier))
                ?? throw new OpennessAccessException("The project server " + identifier + " is not known.");
        }

        private static bool Matches(Siemens.Engineering.Multiuser.ProjectServer server, string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, server.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == server.Port;
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.CreateLocalSession"/>
        public string CreateLocalSession(string serverIdentifier, string projectName, string sessionName, string sessionDirectory, bool exclusive = true)
        {
            try
            {
                // The new session becomes the one that the close, commit, delete and GetProject
                // methods act on.
                _session = FindServer(serverIdentifier).CreateLocalSession(projectName, sessionName, sessionDirectory);
                _log.Info("Local session created: " + _session.Project.Path.FullName);
                // The path returned is that of the session's project file.
                return _session.Project.Path.FullName;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.OpenProject"/>
        public IProject OpenProject(string projectFilePath, bool serverProjectView = false)
        {
            try
            {
                // GiveCredentials is handed to the host as the callback it calls when the project
                // asks for a login.
                return Wrap(Host.Projects.Open(new FileInfo(projectFilePath), GiveCredentials));
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.OpenProjectWithCopy"/>
        public IProject OpenProjectWithCopy(string projectFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            // The copy is opened, not the original file.
            return OpenProject(CopyInto(projectFilePath, targetDirectoryPath, deleteExistingProject));
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.RetrieveArchive"/>
        public IProject RetrieveArchive(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            // The target is prepared outside the try, so a non-empty directory without permission
            // to delete raises an unlogged InvalidOperationException.
            var target = PrepareTarget(targetDirectoryPath, deleteExistingProject);
            try
            {
                return Wrap(Host.Projects.Retrieve(new FileInfo(archiveFilePath), target, GiveCredentials));
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.CreateProject"/>
        public IProject CreateProject(string targetDirectoryPath, string projectName, bool deleteExistingProject)
        {
            // The project gets its own folder, named after it, below the target directory.
            var target = PrepareTarget(Path.Combine(targetDirectoryPath, projectName), deleteExistingProject);
            try
            {
                return Wrap(Host.Projects.Create(target, projectName));
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetProject"/>
        /// <summary>
        /// The project of the local session, else the open project, else null.
        /// </summary>
        public IProject GetProject()
        {
            try
            {
                // Session is read once, so the null check and the use see the same value.
                var session = Session;
                // Without a session, the first open project is wrapped, or null is returned when
                // none is open.
                return session != null
                    ? new Project(_process.Mode, session, session.Project)
                    : Host.Projects.Select(Wrap).FirstOrDefault();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetGlobalLibraryInfos"/>
        public IReadOnlyList<IGlobalLibraryInfo> GetGlobalLibraryInfos()
        {
            try
            {
                return Host.GlobalLibraries.GetGlobalLibraryInfos().Select(i => new GlobalLibraryInfo(i)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetGlobalLibrary"/>
        public IGlobalLibrary GetGlobalLibrary(string name)
        {
            try
            {
                // The first library with that name is wrapped, or null is returned when none has
                // it.
                return Host.GlobalLibraries.Where(l => l.Name == name).Select(l => new GlobalLibrary(l, _portal)).FirstOrDefault();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.OpenGlobalLibrary"/>
        public IGlobalLibrary OpenGlobalLibrary(string path)
        {
            try
            {
                // The library is opened for reading and writing.
                return new GlobalLibrary(Host.GlobalLibraries.Open(new FileInfo(path), OpenMode.ReadWrite), _portal);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.OpenGlobalLibraryWithCopy"/>
        public IGlobalLibrary OpenGlobalLibraryWithCopy(string libraryFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            // As in OpenProjectWithCopy, the copy of the library's whole folder is opened.
            return OpenGlobalLibrary(CopyInto(libraryFilePath, targetDirectoryPath, deleteExistingProject));
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.RetrieveArchiveLibrary"/>
        public IGlobalLibrary RetrieveArchiveLibrary(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            var target = PrepareTarget(targetDirectoryPath, deleteExistingProject);
            try
            {
                return new GlobalLibrary(Host.GlobalLibraries.Retrieve(new FileInfo(archiveFilePath), target, OpenMode.ReadWrite), _portal);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.CloseLocalSession"/>
        public void CloseLocalSession()
        {
            try
            {
                // If the host no longer lists the session, nothing is closed, but the field is
                // still cleared.
                Session?.Close();
                _session = null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.CloseCommitLocalSession"/>
        public int CloseCommitLocalSession(string comment)
        {
            try
            {
                if (Session == null)
                {
                    // Thrown inside the try but not taken by the filter, so it reaches the caller
                    // unlogged.
                    throw new OpennessAccessException("No local session is open.");
                }
                // The value CommitChanges returns is kept and returned only after the session is
                // closed.
                int warnings = _session.CommitChanges(comment);
                _session.Close();
                _session = null;
                return warnings;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.DeleteLocalSession"/>
        public void DeleteLocalSession()
        {
            try
            {
                // As in CloseLocalSession, a session the host no longer lists is skipped, but the
                // field is cleared.
                Session?.Delete();
                _session = null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.ClosePortal"/>
        public void ClosePortal()
        {
            try
            {
                // Once the host is disposed the field is cleared, so a second ClosePortal reaches
                // Host and throws OpennessAccessException.
                Host.Dispose();
                _portal = null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.CloseGlobalLibrary"/>
        public void CloseGlobalLibrary(string globalLibraryName)
        {
            try
            {
                // A library that is missing, or that is not a user global library, counts as not
                // open. The exception raised then passes through unlogged.
                var library = Host.GlobalLibraries.Find(globalLibraryName) as UserGlobalLibrary
                    ?? throw new OpennessAccessException("The global library " + globalLibraryName + " is not open.");
                library.Close();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.ShowOnlineFingerPrints"/>
        public void ShowOnlineFingerPrints(string mode, string pcInterface, string ipAddress)
        {
            try
            {
                Host.ShowOnlineFingerprints(mode, pcInterface, ipAddress);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetProjectServers"/>
        public IReadOnlyList<IProjectServer> GetProjectServers(string hostFilter)
        {
            try
            {
                // A null or empty filter keeps every server. Otherwise the host name must contain
                // the filter, ignoring case, so "plant" keeps "PLANT-SRV01".
                return Host.ProjectServers
                    .Where(s => string.IsNullOrEmpty(hostFilter) || s.Host.Contains(hostFilter, StringComparison.OrdinalIgnoreCase))
                    .Select(s => new ProjectServer(s)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.GetProjectServer"/>
        public IProjectServer GetProjectServer(string url)
        {
            try
            {
                // Unlike FindServer, only URL matches count here, not server names; null is
                // returned when none fits.
                return Host.ProjectServers.Where(s => Matches(s, url)).Select(s => new ProjectServer(s)).FirstOrDefault();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.SetUpgraderLog"/>
        public void SetUpgraderLog(string projectName)
        {
            // The appender is added through Logger and does not touch the host.
            Logger.AddProjectAppender(projectName);
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal.Detach"/>
        /// <summary>
        /// Leaves the portal running; it can be attached again.
        /// </summary>
        public void Detach()
        {
            // Only the references are dropped: the host process and its session keep running, and
            // Dispose no longer closes the host afterwards.
            _portal = null;
            _session = null;
        }

        /// <see cref="System.IDisposable.Dispose"/>
        public void Dispose()
        {
            // A detached or already closed portal is left as it is; otherwise ClosePortal disposes
            // the host.
            if (_portal != null)
            {
                ClosePortal();
            }
        }
    }
}
