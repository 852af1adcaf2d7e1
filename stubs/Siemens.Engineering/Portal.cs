// Stand-in for the host's API (Siemens.Engineering): the host instances, projects, sessions and
// transactions. A project is a plain XML file; an archive is a zip of the project's folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.Linq;
using Siemens.Engineering.Cax;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.TestSuite;
using Siemens.Engineering.Umac;

namespace Siemens.Engineering
{
    public enum TiaPortalMode { WithoutUserInterface = 0, WithUserInterface = 1 }

    public enum View { Topology = 0, Network = 1, Device = 2 }

    public enum ProjectArchivationMode { None = 0, Compressed = 1, DiscardRestorableData = 2, DiscardRestorableDataAndCompressed = 3 }

    public enum UmacUserType { Project = 0, Global = 1 }

    public sealed class UmacCredentials
    {
        public string Name { get; set; }
        public SecureString Password { get; set; }
        public UmacUserType Type { get; set; }
    }

    public delegate void UmacDelegate(UmacCredentials credentials);

    public sealed class TiaPortalProcess
    {
        /// <summary>
        /// Ids are counted up from this program's own process id times ten and are not real process
        /// ids, unlike the host, where each id is that of a separate host process.
        /// </summary>
        private static int _lastId = Environment.ProcessId * 10;

        internal TiaPortalProcess(TiaPortal instance)
        {
            Instance = instance;
            Id = System.Threading.Interlocked.Increment(ref _lastId);
        }

        internal TiaPortal Instance { get; }

        public int Id { get; }

        public TiaPortalMode Mode => Instance.Mode;

        public TiaPortal Attach() =>
            TiaPortal.Running.Contains(this) ? Instance : throw new EngineeringException($"The process {Id} has ended.");
    }

    public sealed class TiaPortal : EngineeringObject, IDisposable
    {
        internal static readonly List<TiaPortalProcess> Running = new List<TiaPortalProcess>();

        private readonly TiaPortalProcess _process;
        private ExclusiveAccess _exclusiveAccess;

        public TiaPortal(TiaPortalMode mode = TiaPortalMode.WithoutUserInterface)
        {
            Mode = mode;
            Projects = new ProjectComposition(this);
            GlobalLibraries = new GlobalLibraryComposition(this);
            LocalSessions = new LocalSessionComposition(this);
            _process = new TiaPortalProcess(this);
            lock (Running) Running.Add(_process);
        }

        internal TiaPortalMode Mode { get; }

        /// <summary>
        /// Only the instances created in this program that are not yet disposed are listed, unlike
        /// the host, which lists every host process running on the machine.
        /// </summary>
        public static IList<TiaPortalProcess> GetProcesses()
        {
            lock (Running) return Running.ToList();
        }

        public TiaPortalProcess GetCurrentProcess() => _process;

        public ProjectComposition Projects { get; }

        public GlobalLibraryComposition GlobalLibraries { get; }

        public LocalSessionComposition LocalSessions { get; }

        /// <summary>The project servers: the folders holding a server.xml below the folder named by PROJECT_SERVER_ROOT.</summary>
        public IReadOnlyList<ProjectServer> ProjectServers =>
            Environment.GetEnvironmentVariable("PROJECT_SERVER_ROOT") is string root && Directory.Exists(root)
                ? Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "server.xml"))).OrderBy(d => d)
                    .Select(d => ProjectServer.Load(this, d)).ToList()
                : new List<ProjectServer>();

        public ExclusiveAccess ExclusiveAccess(string text)
        {
            if (_exclusiveAccess != null) throw new EngineeringException("The host is already in exclusive access.");
            return _exclusiveAccess = new ExclusiveAccess(this, text);
        }

        internal void EndExclusiveAccess() => _exclusiveAccess = null;

        internal bool InExclusiveAccess => _exclusiveAccess != null;

        public void ShowOnlineFingerprints(string mode, string pcInterface, string address) =>
            Show($"online fingerprints ({mode}) of {address} over {pcInterface}");

        /// <summary>Editors and dialogs are recorded, not drawn; without a user interface there are none.</summary>
        internal void Show(string what)
        {
            if (Mode == TiaPortalMode.WithoutUserInterface)
                throw new EngineeringException($"Cannot show the {what}: the host runs without a user interface.");
            Trace.WriteLine($"Shown: {what}");
        }

        public void Dispose()
        {
            lock (Running) Running.Remove(_process);
            foreach (var project in Projects.ToList()) project.Close();
            foreach (var session in LocalSessions.ToList()) session.Close();
            foreach (var library in GlobalLibraries.OfType<UserGlobalLibrary>().ToList()) library.Close();
        }
    }

    public sealed class ExclusiveAccess : IDisposable
    {
        private readonly TiaPortal _portal;
        private bool _disposed;

        internal ExclusiveAccess(TiaPortal portal, string text)
        {
            _portal = portal;
            Text = text;
        }

        public string Text { get; set; }

        public Transaction Transaction(ProjectBase project, string undoText)
        {
            if (_disposed) throw new EngineeringException("The exclusive access has ended.");
            return new Transaction(project, undoText);
        }

        public void Dispose()
        {
            if (!_disposed) _portal.EndExclusiveAccess();
            _disposed = true;
        }
    }

    /// <summary>Keeps the project's state at its start and restores it on dispose unless committed.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly ProjectBase _project;
        private readonly XElement _before;
        private bool _commit;

        internal Transaction(ProjectBase project, string undoText)
        {
            _project = project;
            UndoText = undoText;
            _before = Store.ToXml(project);
        }

        internal string UndoText { get; }

        public void CommitOnDispose() => _commit = true;

        public void Dispose()
        {
            if (!_commit) Store.Reload(_project, _before);
        }
    }

    public sealed class ProjectComposition : Composition<Project>
    {
        internal const string Extension = ".ap17";

        internal ProjectComposition(EngineeringObject owner) : base(owner) { }

        public Project Open(FileInfo path, UmacDelegate umacDelegate = null)
        {
            if (Count > 0) throw new EngineeringException("Another project is already open.");
            return Add(Project.Load(path, umacDelegate));
        }

        /// <summary>
        /// The project file is written straight into the target directory, which must be empty,
        /// unlike the host, which makes a folder named after the project inside the target
        /// directory and puts the project there.
        /// </summary>
        public Project Create(DirectoryInfo targetDirectory, string name)
        {
            if (Count > 0) throw new EngineeringException("Another project is already open.");
            if (targetDirectory.Exists && targetDirectory.EnumerateFileSystemInfos().Any())
                throw new EngineeringException($"The directory '{targetDirectory.FullName}' is not empty.");
            targetDirectory.Create();
            var project = Add(new Project { Name = name });
            project.Path = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, name + Extension));
            project.Save();
            return project;
        }

        public Project Retrieve(FileInfo archivePath, DirectoryInfo targetDirectory, UmacDelegate umacDelegate = null)
        {
            Project.Extract(archivePath, targetDirectory);
            var file = targetDirectory.EnumerateFiles("*" + Extension, SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new EngineeringException($"The archive '{archivePath.Name}' holds no project.");
            return Open(file, umacDelegate);
        }
    }

    public abstract class ProjectBase : EngineeringObject
    {
        private bool _modified;

        protected ProjectBase()
        {
            Define("IsSimulationDuringBlockCompilationEnabled", false);
            Define("Author", Environment.UserName);
            Devices = new DeviceComposition(this);
            DeviceGroups = new DeviceUserGroupComposition(this);
            UngroupedDevicesGroup = new DeviceSystemGroup { Owner = this, Name = "Ungrouped devices" };
            ProjectLibrary = new ProjectLibrary { Owner = this, Name = "Project library" };
            Umac = new UmacConfigurator { Owner = this };
            UmcServer = new UmcServerConfigurator { Owner = this };
            TestSuite = new TestSuiteService { Owner = this };
        }

        public FileInfo Path { get; internal set; }

        public bool IsModified => _modified;

        public bool IsSimulationDuringBlockCompilationEnabled
        {
            get => Get<bool>("IsSimulationDuringBlockCompilationEnabled");
            set => Set("IsSimulationDuringBlockCompilationEnabled", value);
        }

        public DeviceComposition Devices { get; }

        public DeviceUserGroupComposition DeviceGroups { get; }

        public DeviceSystemGroup UngroupedDevicesGroup { get; private set; }

        public ProjectLibrary ProjectLibrary { get; private set; }

        internal UmacConfigurator Umac { get; private set; }

        internal UmcServerConfigurator UmcServer { get; private set; }

        internal TestSuiteService TestSuite { get; private set; }

        protected override void OnChanged() => _modified = true;

        internal override IEnumerable<object> Services() =>
            new object[] { new CaxProvider(this), new Sivarc(this), Umac, UmcServer, TestSuite };

        public void ShowHwEditor(View view) => Root<TiaPortal>()?.Show($"{view} view of project '{Name}'");

        public void Save()
        {
            Store.ToXml(this).Save(Path.FullName);
            _modified = false;
        }

        internal static T Load<T>(FileInfo path, Func<T> create, UmacDelegate umacDelegate) where T : ProjectBase
        {
            if (!path.Exists) throw new EngineeringException($"The project file '{path.FullName}' does not exist.");
            XElement element;
            try
            {
                element = XElement.Load(path.FullName);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new EngineeringException($"The project file '{path.Name}' cannot be read: {ex.Message}");
            }
            if (element.Name.LocalName != "Project") throw new EngineeringException($"The file '{path.Name}' is not a project.");
            var project = create();
            Store.Read(project, element);
            project.Path = path;
            project.Umac.Authorize(umacDelegate, project.UmcServer);
            project._modified = false;
            return project;
        }
    }

    public sealed class Project : ProjectBase
    {
        internal static Project Load(FileInfo path, UmacDelegate umacDelegate) => Load(path, () => new Project(), umacDelegate);

        public void Close()
        {
            if (Composition == null) throw new EngineeringException($"The project '{Name}' is not open.");
            Composition.Remove(this);
            Composition = null;
        }

        public void SaveAs(DirectoryInfo targetDirectory)
        {
            if (targetDirectory.Exists) throw new EngineeringException($"The directory '{targetDirectory.FullName}' already exists.");
            targetDirectory.Create();
            Name = targetDirectory.Name;
            Path = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, targetDirectory.Name + ProjectComposition.Extension));
            Save();
        }

        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivationMode mode)
        {
            var archive = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, targetName));
            if (archive.Exists) throw new EngineeringException($"The archive '{archive.FullName}' already exists.");
            // The discard modes only decide whether the entries are compressed, and no data is
            // left out, unlike the host, which drops the restorable data from the archive in those
            // modes.
            var compressed = mode == ProjectArchivationMode.Compressed || mode == ProjectArchivationMode.DiscardRestorableDataAndCompressed;
            using var zip = ZipFile.Open(archive.FullName, ZipArchiveMode.Create);
            foreach (var file in Path.Directory.EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.FullName != Path.FullName && f.FullName != archive.FullName))
                zip.CreateEntryFromFile(file.FullName, System.IO.Path.GetRelativePath(Path.Directory.Parent.FullName, file.FullName),
                    compressed ? System.IO.Compression.CompressionLevel.Optimal : System.IO.Compression.CompressionLevel.NoCompression);
            using var writer = new StreamWriter(zip.CreateEntry(System.IO.Path.Combine(Path.Directory.Name, Path.Name)).Open());
            Store.ToXml(this).Save(writer);
        }

        internal static void Extract(FileInfo archivePath, DirectoryInfo targetDirectory)
        {
            if (!archivePath.Exists) throw new EngineeringException($"The archive '{archivePath.FullName}' does not exist.");
            if (targetDirectory.Exists && targetDirectory.EnumerateFileSystemInfos().Any())
                throw new EngineeringException($"The directory '{targetDirectory.FullName}' is not empty.");
            try
            {
                ZipFile.ExtractToDirectory(archivePath.FullName, targetDirectory.FullName);
            }
            catch (InvalidDataException ex)
            {
                throw new EngineeringException($"The archive '{archivePath.Name}' cannot be read: {ex.Message}");
            }
        }
    }
}
