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
    /// Wraps a TIA Portal process: its projects, global libraries and multiuser sessions. Engineering
    /// errors are rethrown as OpennessAccessException carrying the trimmed message.
    /// </summary>
    public sealed class Portal : MarshalByRefObject, IPortal
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(Portal));

        private readonly TiaPortalProcess _process;

        private Siemens.Engineering.TiaPortal _portal;

        private LocalSession _session;

        internal Portal(TiaPortalProcess process, Siemens.Engineering.TiaPortal portal, LocalSession session)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
            _portal = portal ?? throw new ArgumentNullException(nameof(portal));
            _session = session;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int GetProcessId()
        {
            return _process.Id;
        }

        private T Call<T>(Func<T> call)
        {
            if (_portal == null)
            {
                throw new OpennessAccessException("The portal is detached.");
            }
            try
            {
                return call();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? string.Empty);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        private IProject Wrap(Siemens.Engineering.Project project)
        {
            return new Project(_process.Mode, null, project);
        }

        /// <summary>
        /// Fills the credentials asked for by a protected project from Global.SetUmacCredentials.
        /// </summary>
        private static void GiveCredentials(UmacCredentials credentials)
        {
            var kept = Global.UmacCredentials;
            if (kept != null)
            {
                credentials.Name = kept.UserName;
                credentials.Password = kept.Password;
                credentials.Type = kept.UserMode == UmacUserMode.Global ? UmacUserType.Global : UmacUserType.Project;
            }
        }

        /// <summary>
        /// Makes room for a copy in the target directory: an existing one is deleted when allowed.
        /// </summary>
        private static DirectoryInfo PrepareTarget(string targetDirectoryPath, bool deleteExisting)
        {
            var target = new DirectoryInfo(targetDirectoryPath);
            if (target.Exists && target.EnumerateFileSystemInfos().Any())
            {
                if (!deleteExisting)
                {
                    throw new InvalidOperationException("The directory " + target.FullName + " already exists.");
                }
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
            var target = PrepareTarget(Path.Combine(targetDirectoryPath, source.Directory.Name), deleteExisting);
            foreach (var file in source.Directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var copy = new FileInfo(Path.Combine(target.FullName, Path.GetRelativePath(source.DirectoryName, file.FullName)));
                copy.Directory.Create();
                file.CopyTo(copy.FullName);
            }
            return Path.Combine(target.FullName, source.Name);
        }

        public IReadOnlyList<string> GetServerProjectNames(string serverAlias)
        {
            return Call(() => FindServer(serverAlias).GetServerProjects());
        }

        private Siemens.Engineering.Multiuser.ProjectServer FindServer(string identifier)
        {
            return _portal.ProjectServers.FirstOrDefault(s => s.ServerName == identifier || Matches(s, identifier))
                ?? throw new OpennessAccessException("The project server " + identifier + " is not known.");
        }

        private static bool Matches(Siemens.Engineering.Multiuser.ProjectServer server, string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, server.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == server.Port;
        }

        public string CreateLocalSession(string serverIdentifier, string projectName, string sessionName, string sessionDirectory, bool exclusive = true)
        {
            return Call(() =>
            {
                _session = FindServer(serverIdentifier).CreateLocalSession(projectName, sessionName, sessionDirectory);
                _log.Info("Local session created: " + _session.Project.Path.FullName);
                return _session.Project.Path.FullName;
            });
        }

        public IProject OpenProject(string projectFilePath, bool serverProjectView = false)
        {
            if (!File.Exists(projectFilePath))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }
            return Call(() => Wrap(_portal.Projects.Open(new FileInfo(projectFilePath), GiveCredentials)));
        }

        public IProject OpenProjectWithCopy(string projectFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            return OpenProject(CopyInto(projectFilePath, targetDirectoryPath, deleteExistingProject));
        }

        public IProject RetrieveArchive(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            var target = PrepareTarget(targetDirectoryPath, deleteExistingProject);
            return Call(() => Wrap(_portal.Projects.Retrieve(new FileInfo(archiveFilePath), target, GiveCredentials)));
        }

        public IProject CreateProject(string targetDirectoryPath, string projectName, bool deleteExistingProject)
        {
            var target = PrepareTarget(Path.Combine(targetDirectoryPath, projectName), deleteExistingProject);
            return Call(() => Wrap(_portal.Projects.Create(target, projectName)));
        }

        /// <summary>
        /// The project of the local session, else the open project, else null.
        /// </summary>
        public IProject GetProject()
        {
            return Call(() => _session != null
                ? new Project(_process.Mode, _session, _session.Project)
                : _portal.Projects.Select(Wrap).FirstOrDefault());
        }

        public IReadOnlyList<IGlobalLibraryInfo> GetGlobalLibraryInfos()
        {
            return Call(() => _portal.GlobalLibraries.GetGlobalLibraryInfos().Select(i => new GlobalLibraryInfo(i)).ToList());
        }

        public IGlobalLibrary GetGlobalLibrary(string name)
        {
            return Call(() => _portal.GlobalLibraries.Where(l => l.Name == name).Select(l => new GlobalLibrary(l, _portal)).FirstOrDefault());
        }

        public IGlobalLibrary OpenGlobalLibrary(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(null, path);
            }
            return Call(() => new GlobalLibrary(_portal.GlobalLibraries.Open(new FileInfo(path), OpenMode.ReadWrite), _portal));
        }

        public IGlobalLibrary OpenGlobalLibraryWithCopy(string libraryFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            return OpenGlobalLibrary(CopyInto(libraryFilePath, targetDirectoryPath, deleteExistingProject));
        }

        public IGlobalLibrary RetrieveArchiveLibrary(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            var target = PrepareTarget(targetDirectoryPath, deleteExistingProject);
            return Call(() => new GlobalLibrary(_portal.GlobalLibraries.Retrieve(new FileInfo(archiveFilePath), target, OpenMode.ReadWrite), _portal));
        }

        public void CloseLocalSession()
        {
            Call(() =>
            {
                _session?.Close();
                _session = null;
                return 0;
            });
        }

        public int CloseCommitLocalSession(string comment)
        {
            return Call(() =>
            {
                if (_session == null)
                {
                    throw new OpennessAccessException("No local session is open.");
                }
                int warnings = _session.CommitChanges(comment);
                _session.Close();
                _session = null;
                return warnings;
            });
        }

        public void DeleteLocalSession()
        {
            Call(() =>
            {
                _session?.Delete();
                _session = null;
                return 0;
            });
        }

        public void ClosePortal()
        {
            Call(() =>
            {
                _portal.Dispose();
                _portal = null;
                return 0;
            });
        }

        public void CloseGlobalLibrary(string globalLibraryName)
        {
            Call(() =>
            {
                var library = _portal.GlobalLibraries.Find(globalLibraryName) as UserGlobalLibrary
                    ?? throw new OpennessAccessException("The global library " + globalLibraryName + " is not open.");
                library.Close();
                return 0;
            });
        }

        public void ShowOnlineFingerPrints(string mode, string pcInterface, string ipAddress)
        {
            Call(() =>
            {
                _portal.ShowOnlineFingerprints(mode, pcInterface, ipAddress);
                return 0;
            });
        }

        public IReadOnlyList<IProjectServer> GetProjectServers(string hostFilter)
        {
            return Call(() => _portal.ProjectServers
                .Where(s => string.IsNullOrEmpty(hostFilter) || s.Host.Contains(hostFilter, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ProjectServer(s)).ToList());
        }

        public IProjectServer GetProjectServer(string url)
        {
            return Call(() => _portal.ProjectServers.Where(s => Matches(s, url)).Select(s => new ProjectServer(s)).FirstOrDefault());
        }

        public void SetUpgraderLog(string projectName)
        {
            Logger.AddProjectAppender(projectName);
        }

        /// <summary>
        /// Leaves the portal running; it can be attached again.
        /// </summary>
        public void Detach()
        {
            _portal = null;
            _session = null;
        }

        public void Dispose()
        {
            if (_portal != null)
            {
                ClosePortal();
            }
        }
    }
}
