// Stand-in for the host's API (Siemens.Engineering.Library and .Library.Types): global libraries kept
// as plain XML files, the project library, type folders, types and their versions, and updating
// another library or a project from a library.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Library.Types;

namespace Siemens.Engineering.Library
{
    public enum OpenMode { ReadOnly = 0, ReadWrite = 1 }

    public enum LibraryArchivationMode { None = 0, Compressed = 1, DiscardRestorableData = 2, DiscardRestorableDataAndCompressed = 3 }

    public interface ILibrary : IEngineeringObject
    {
        LibraryTypeSystemFolder TypeFolder { get; }
    }

    public sealed class ProjectLibrary : EngineeringObject, ILibrary
    {
        public ProjectLibrary() => TypeFolder = new LibraryTypeSystemFolder { Owner = this, Name = "Types" };

        public LibraryTypeSystemFolder TypeFolder { get; private set; }
    }

    public sealed class GlobalLibraryInfo : EngineeringObject
    {
        internal GlobalLibraryInfo(GlobalLibrary library)
        {
            Name = library.Name;
            Path = library.Path;
        }

        public FileInfo Path { get; }
    }

    public sealed class GlobalLibraryComposition : Composition<GlobalLibrary>
    {
        internal const string Extension = ".al17";

        internal GlobalLibraryComposition(EngineeringObject owner) : base(owner) { }

        public IList<GlobalLibraryInfo> GetGlobalLibraryInfos() => List.Select(l => new GlobalLibraryInfo(l)).ToList();

        public UserGlobalLibrary Open(FileInfo path, OpenMode openMode)
        {
            if (!path.Exists) throw new EngineeringException($"The library file '{path.FullName}' does not exist.");
            if (List.Any(l => l.Path.FullName == path.FullName)) throw new EngineeringException($"The library '{path.Name}' is already open.");
            var element = XElement.Load(path.FullName);
            if (element.Name.LocalName != nameof(UserGlobalLibrary)) throw new EngineeringException($"The file '{path.Name}' is not a library.");
            var library = new UserGlobalLibrary();
            Store.Read(library, element);
            library.Path = path;
            library.IsReadOnly = openMode == OpenMode.ReadOnly;
            Add(library);
            library.Saved();
            return library;
        }

        public UserGlobalLibrary Retrieve(FileInfo archivePath, DirectoryInfo targetDirectory, OpenMode openMode)
        {
            Project.Extract(archivePath, targetDirectory);
            var file = targetDirectory.EnumerateFiles("*" + Extension, SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new EngineeringException($"The archive '{archivePath.Name}' holds no library.");
            return Open(file, openMode);
        }
    }

    public abstract class GlobalLibrary : EngineeringObject, ILibrary
    {
        private bool _modified;

        protected GlobalLibrary()
        {
            Define("Author", Environment.UserName);
            TypeFolder = new LibraryTypeSystemFolder { Owner = this, Name = "Types" };
        }

        public string Author => Get<string>("Author");

        public bool IsModified => _modified;

        public bool IsReadOnly { get; internal set; }

        public FileInfo Path { get; internal set; }

        public LibraryTypeSystemFolder TypeFolder { get; private set; }

        protected override void OnChanged() => _modified = true;

        internal void Saved() => _modified = false;

        /// <summary>Copies the versions of the types that the target lacks into the target library.</summary>
        public void UpdateLibrary(IEnumerable<LibraryType> types, ILibrary targetLibrary, LibraryUpdateMode updateMode,
            LibraryDeleteMode deleteMode, LibraryConflictMode conflictMode)
        {
            if (targetLibrary is GlobalLibrary global && global.IsReadOnly) throw new EngineeringException($"The library '{global.Name}' is read-only.");
            Updater.Copy(types, targetLibrary, updateMode, deleteMode, conflictMode);
        }

        /// <summary>Copies the types into the project library and moves their instances in the scopes to the newest version.</summary>
        public void UpdateProject(IEnumerable<LibraryType> types, IEnumerable<IUpdateProjectScope> scopes, LibraryUpdateMode updateMode,
            LibraryDeleteMode deleteMode, LibraryConflictMode conflictMode)
        {
            var scopeList = scopes.Cast<EngineeringObject>().ToList();
            var project = scopeList.Select(s => s.Root<ProjectBase>()).FirstOrDefault() ?? throw new EngineeringException("No scope to update.");
            foreach (var type in Updater.Copy(types, project.ProjectLibrary, updateMode, deleteMode, conflictMode))
            {
                var newest = type.Versions.OrderBy(v => v.VersionNumber).Last();
                var guids = type.Versions.Select(v => v.Guid).ToList();
                foreach (var instance in scopeList.SelectMany(s => s.Descendants())
                    .Where(d => Guid.TryParse(d.Get<string>("LibraryTypeVersionGuid"), out var guid) && guids.Contains(guid)).ToList())
                {
                    if (newest.Content != null)
                        foreach (var attribute in newest.Content.GetAttributeInfos().Where(a => !a.IsReadOnly && a.Name != "Name"))
                            instance.Set(attribute.Name, newest.Content.GetAttribute(attribute.Name));
                    instance.Set("LibraryTypeVersionGuid", newest.Guid.ToString());
                }
            }
        }
    }

    public sealed class UserGlobalLibrary : GlobalLibrary
    {
        public void Save()
        {
            if (IsReadOnly) throw new EngineeringException($"The library '{Name}' is open read-only.");
            Store.ToXml(this).Save(Path.FullName);
            Saved();
        }

        public void Close()
        {
            Composition?.Remove(this);
            Composition = null;
        }

        public void Archive(DirectoryInfo targetDirectory, string targetName, LibraryArchivationMode mode)
        {
            var archive = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, targetName));
            if (archive.Exists) throw new EngineeringException($"The archive '{archive.FullName}' already exists.");
            using var zip = ZipFile.Open(archive.FullName, ZipArchiveMode.Create);
            // The discard modes only choose the compression level here and leave no data out,
            // unlike the host, which drops the restorable data from the archive in those modes.
            using var writer = new StreamWriter(zip.CreateEntry(System.IO.Path.Combine(Path.Directory.Name, Path.Name),
                mode == LibraryArchivationMode.None || mode == LibraryArchivationMode.DiscardRestorableData ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open());
            Store.ToXml(this).Save(writer);
        }
    }

    public enum LibraryUpdateMode { None = 0, ForceSetAnyUpdatedVersionAsDefault = 1, NoDefaultVersionChange = 2, SetOnlyHigherUpdatedVersionAsDefault = 3 }

    public enum LibraryDeleteMode { None = 0, AutomaticallyDelete = 1, DoNotDelete = 2 }

    public enum LibraryConflictMode { None = 0, CancelIfStructureConflicts = 1, RetainStructure = 2, UpdateStructure = 3 }

    internal static class Updater
    {
        /// <summary>
        /// Brings each type with all its versions into the target, in the folder it has in its own
        /// library. A type of the same name but another identity is a conflict: cancelled or replaced.
        /// </summary>
        internal static List<LibraryType> Copy(IEnumerable<LibraryType> types, ILibrary target, LibraryUpdateMode updateMode,
            LibraryDeleteMode deleteMode, LibraryConflictMode conflictMode)
        {
            var updated = new List<LibraryType>();
            foreach (var type in types.ToList())
            {
                var path = type.Folders();
                var all = target.TypeFolder.Descendants().OfType<LibraryType>().ToList();
                var existing = all.FirstOrDefault(t => t.Guid == type.Guid);
                var clash = all.FirstOrDefault(t => t.Name == type.Name && t.Guid != type.Guid);
                if (clash != null)
                {
                    if (conflictMode == LibraryConflictMode.CancelIfStructureConflicts)
                        throw new EngineeringException($"The type '{type.Name}' conflicts with another type of that name.");
                    clash.Delete();
                }
                if (existing != null && conflictMode == LibraryConflictMode.UpdateStructure && !existing.Folders().SequenceEqual(path))
                {
                    existing.Delete();
                    existing = null;
                }
                if (existing == null)
                {
                    var folder = path.Aggregate((LibraryTypeFolder)target.TypeFolder, (f, name) => f.Folders.Find(name) ?? f.Folders.Add(new LibraryTypeUserFolder { Name = name }));
                    existing = folder.Types.Add(new LibraryType { Name = type.Name });
                    existing.Set("Guid", type.Guid);
                    existing.Set("Author", type.Author);
                }
                var copied = type.Versions.Where(v => existing.Versions.Find(v.VersionNumber) == null).ToList();
                foreach (var version in copied)
                {
                    var element = Store.ToXml(version);
                    var copy = (LibraryTypeVersion)Store.Create(element);
                    Store.Read(copy, element);
                    existing.Versions.Add(copy);
                }
                if (deleteMode == LibraryDeleteMode.AutomaticallyDelete)
                    foreach (var stale in existing.Versions.Where(v => type.Versions.Find(v.VersionNumber) == null).ToList()) stale.Delete();
                var newest = copied.Select(v => v.VersionNumber).DefaultIfEmpty().Max();
                var current = existing.DefaultVersion;
                if (newest != null && (updateMode == LibraryUpdateMode.ForceSetAnyUpdatedVersionAsDefault || current == null
                        || (updateMode == LibraryUpdateMode.SetOnlyHigherUpdatedVersionAsDefault && newest > current)))
                    existing.Set("DefaultVersion", newest.ToString());
                updated.Add(existing);
            }
            return updated;
        }
    }
}

namespace Siemens.Engineering.Library.Types
{
    public enum LibraryTypeVersionState { Committed = 0, InWork = 1 }

    public interface IUpdateProjectScope { }

    public abstract class LibraryTypeFolder : EngineeringObject
    {
        protected LibraryTypeFolder()
        {
            Folders = new LibraryTypeUserFolderComposition(this);
            Types = new LibraryTypeComposition(this);
        }

        public LibraryTypeUserFolderComposition Folders { get; }

        public LibraryTypeComposition Types { get; }
    }

    public sealed class LibraryTypeSystemFolder : LibraryTypeFolder { }

    public sealed class LibraryTypeUserFolder : LibraryTypeFolder { }

    public sealed class LibraryTypeUserFolderComposition : Composition<LibraryTypeUserFolder>
    {
        internal LibraryTypeUserFolderComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class LibraryTypeComposition : Composition<LibraryType>
    {
        internal LibraryTypeComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class LibraryType : EngineeringObject
    {
        public LibraryType()
        {
            Define("Author", "");
            Define("Guid", Guid.NewGuid());
            Define("DefaultVersion", "");
            Versions = new LibraryTypeVersionComposition(this);
        }

        public string Author => Get<string>("Author");

        public Guid Guid => Get<Guid>("Guid");

        internal Version DefaultVersion => Version.TryParse(Get<string>("DefaultVersion"), out var v) ? v : null;

        public LibraryTypeVersionComposition Versions { get; }

        /// <summary>The names of the user folders holding the type, outermost first.</summary>
        internal List<string> Folders()
        {
            var names = new List<string>();
            for (var o = Owner; o is LibraryTypeUserFolder; o = o.Owner) names.Insert(0, o.Name);
            return names;
        }
    }

    public sealed class LibraryTypeVersionComposition : Composition<LibraryTypeVersion>
    {
        internal LibraryTypeVersionComposition(EngineeringObject owner) : base(owner) { }

        public LibraryTypeVersion Find(Version versionNumber) => List.FirstOrDefault(v => v.VersionNumber == versionNumber);
    }

    public sealed class LibraryTypeVersion : EngineeringObject
    {
        public LibraryTypeVersion()
        {
            Define("Author", "");
            Define("Guid", Guid.NewGuid());
            Define("ModifiedDate", DateTime.MinValue);
            Define("State", LibraryTypeVersionState.Committed);
            Define("VersionNumber", new Version(1, 0, 0));
        }

        public string Author => Get<string>("Author");

        public Guid Guid => Get<Guid>("Guid");

        public DateTime ModifiedDate => Get<DateTime>("ModifiedDate");

        public LibraryTypeVersionState State => Get<LibraryTypeVersionState>("State");

        public Version VersionNumber => Get<Version>("VersionNumber");

        public LibraryType TypeObject => Owner as LibraryType;

        /// <summary>The block or type that instances of this version take.</summary>
        internal EngineeringObject Content { get; set; }
    }

    /// <summary>Tells which type version a block or data type is an instance of.</summary>
    public sealed class LibraryTypeInstanceInfo : IEngineeringService
    {
        private LibraryTypeInstanceInfo(LibraryTypeVersion version) => LibraryTypeVersion = version;

        public LibraryTypeVersion LibraryTypeVersion { get; }

        internal static IEnumerable<object> For(EngineeringObject instance)
        {
            var version = !Guid.TryParse(instance.Get<string>("LibraryTypeVersionGuid"), out var guid) ? null
                : instance.Root<ProjectBase>()?.ProjectLibrary.Descendants().OfType<LibraryTypeVersion>().FirstOrDefault(v => v.Guid == guid);
            return version == null ? Enumerable.Empty<object>() : new object[] { new LibraryTypeInstanceInfo(version) };
        }
    }
}
