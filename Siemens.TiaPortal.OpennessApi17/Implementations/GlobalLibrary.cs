/*
 * Wraps a TIA Portal global library for contract clients, logs each public call through log4net,
 * and turns engine failures into OpennessAccessException. The getters read library properties
 * directly. SelectTypes and TraverseUserFolders gather library types, either by name or all of
 * them. UpdateLibrary copies the selected types into other open global libraries, while
 * UpdateProject pushes every type into the first PLC of the first local session's project and then
 * compiles each device that offers a compile service. GetCompilerMessages, GetRootPaths and
 * GetSubEntries flatten each compiler report into text lines that they gather in one shared list.
 * Save and Archive act only through the user library form of the wrapped object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using log4net;
using System.Collections;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Class to access the global library
    /// </summary>
    public sealed class GlobalLibrary : BaseScripting, IGlobalLibrary
    {
        #region Attributes

        /// <summary>
        /// The wrapped engine library that every getter and operation reads from; it is set once in
        /// the constructor and cannot be null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibrary _globalLibrary;

        /// <summary>
        /// Portal handle used to reach the open global libraries and the project of the first local
        /// session.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.TiaPortal _portal;

        /// <summary>
        /// Scope list handed to the engine's project update. GetFirstPlcSoftwareTarget sets it to
        /// the single PLC it finds; until one is found it stays null, and UpdateProject then passes
        /// an empty list instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Siemens.Engineering.Library.Types.IUpdateProjectScope> _updateProjectScopes;

        /// <summary>
        /// Flat device list that GetFirstPlcSoftwareTarget and GetCompilerServices both rebuild
        /// from scratch, so it holds whatever the last of them collected.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Siemens.Engineering.HW.Device> _devices;

        /// <summary>
        /// CPU item of the device GetFirstPlcSoftwareTarget examined last; it is overwritten for
        /// each device the search checks.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DeviceItem _deviceItem;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PlcSoftware _plc;

        /// <summary>
        /// Result of GetCompilerServices, replaced by a new list on every call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<ICompilable> _plcCompilerServices;

        /// <summary>
        /// Accumulator shared by GetCompilerMessages and the recursive GetSubEntries.
        /// GetCompilerMessages replaces it before each walk, so GetSubEntries adds to whichever
        /// list the latest GetCompilerMessages call created.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;

        private ILog _log = LogManager.GetLogger(typeof(GlobalLibrary));

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="globalLibrary"></param>
        /// <param name="portal"></param>
        internal GlobalLibrary(Siemens.Engineering.Library.GlobalLibrary globalLibrary,
            Siemens.Engineering.TiaPortal portal) : base(globalLibrary)
        {
            // Both arguments are required. The other state fields start empty and are filled only
            // when the project and compiler helpers run.
            _globalLibrary = globalLibrary ?? throw new ArgumentNullException("globalLibrary");
            _portal = portal ?? throw new ArgumentNullException("portal");
            _updateProjectScopes = null;
            _devices = null;
            _deviceItem = null;
            _plc = null;
            _plcCompilerServices = null;
        }

        /// <see cref="BaseScripting.InnerDelete"/>
        /// <exception cref="NotSupportedException">Deleting is not supported.</exception>
        protected override void InnerDelete()
        {
            // Deleting a global library through this wrapper is always refused.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Traverse user folder to find the library type.
        /// </summary>
        /// <param name="userFolderComposition">User folders of library.</param>
        /// <param name="typeName">Name of the library type.</param>
        /// <returns>List of library types with same name in different user folders.</returns>
        private List<Siemens.Engineering.Library.Types.LibraryType> TraverseUserFolders(
            Siemens.Engineering.Library.Types.LibraryTypeUserFolderComposition userFolderComposition, string typeName)
        {
            // Depth-first search that matches type names exactly and case-sensitively against each
            // folder's direct types. If a folder holds a match, its subfolders are not searched;
            // otherwise the search recurses into them. Example: folder A holds T and its subfolder
            // A1 also holds T, and folder B holds no T but its subfolder B1 does; the result is
            // A's T and B1's T, but not A1's T. The result is an empty list when nothing matches.
            List<Siemens.Engineering.Library.Types.LibraryType> foundTypes =
                new List<Siemens.Engineering.Library.Types.LibraryType>();

            List<Siemens.Engineering.Library.Types.LibraryTypeFolder> userFolders = new List<Siemens.Engineering.Library.Types.LibraryTypeFolder>();
            // Copy the engine composition into a list so that it can be enumerated.
            userFolders.AddRange(userFolderComposition);
            foreach (var folder in userFolders)
            {
                Siemens.Engineering.Library.Types.LibraryType foundType = null;
                List<Siemens.Engineering.Library.Types.LibraryType> folderTypes =
                    new List<Siemens.Engineering.Library.Types.LibraryType>();
                Siemens.Engineering.Library.Types.LibraryTypeComposition types = folder.Types;
                if (types.Count > 0)
                {
                    folderTypes.AddRange(types);
                    // Find returns the first type in this folder whose name equals typeName, or
                    // null when there is none.
                    foundType = folderTypes.Find((Engineering.Library.Types.LibraryType libType) => { return libType.Name == typeName; });
                    if (foundType != null)
                    {
                        foundTypes.Add(foundType);
                    }
                }

                // Subfolders are searched only when this folder held no match.
                if (foundType == null)
                {
                    Siemens.Engineering.Library.Types.LibraryTypeUserFolderComposition folders = folder.Folders;
                    if (folders.Count > 0)
                    {
                        foundTypes.AddRange(TraverseUserFolders(folders, typeName));
                    }
                }
            }
    
            return foundTypes;
        }

        /// <see cref="MarshalByRefObject.InitializeLifetimeService"/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting object an unlimited lifetime lease, so the proxy
            // stays usable for as long as clients hold it.
            _log.Info("Initialize...");
            return null;
        }

        #endregion

        #region Getter and Setter

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.GetName"/>
        public string GetName()
        {
            _log.Info(String.Empty);
            try
            {
                return _globalLibrary.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engine exceptions are converted: the trimmed message is logged and rethrown
                // as OpennessAccessException. Any other exception type passes through unchanged.
                // The other getters follow the same pattern.
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.GetAuthor"/>
        public string GetAuthor()
        {
            _log.Info(String.Empty);
            try
            {
                return _globalLibrary.Author;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.IsModified"/>
        public bool IsModified()
        {
            _log.Info(String.Empty);
            try
            {
                return _globalLibrary.IsModified;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.IsReadOnly"/>
        public bool IsReadOnly()
        {
            _log.Info(String.Empty);
            try
            {
                return _globalLibrary.IsReadOnly;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.GetPath"/>
        public FileInfo GetPath()
        {
            _log.Info(String.Empty);
            try
            {
                return _globalLibrary.Path;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.GetTypeFolder"/>
        public ILibraryTypeFolder GetTypeFolder()
        {
            _log.Info(String.Empty);
            try
            {
                // A null root type folder returns null rather than a wrapper, because the
                // LibraryTypeFolder constructor rejects null.
                if (_globalLibrary.TypeFolder == null)
                {
                    return null;
                }
                return new LibraryTypeFolder(_globalLibrary.TypeFolder);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Gets the first connected PlcSoftware from the global library project
        /// </summary>
        internal void GetFirstPlcSoftwareTarget()
        {
            _devices = new List<Siemens.Engineering.HW.Device>();

            // Only the first local session's project is searched, and the devices placed directly
            // under that project come first in the list.
            _devices.AddRange(_portal.LocalSessions[0].Project.Devices);

            // An explicit stack walks the nested device groups, so groups at any depth are
            // collected without recursion. Groups are visited in last-pushed, first-popped order.
            var deviceGroups = new Stack<DeviceUserGroup>();

            foreach (var group in _portal.LocalSessions[0].Project.DeviceGroups)
            {
                deviceGroups.Push(group);
            }

            while (deviceGroups.Any())
            {
                var tmpGroup = deviceGroups.Pop();
                foreach (var group in tmpGroup.Groups)
                {
                    deviceGroups.Push(group);
                }
                _devices.AddRange(tmpGroup.Devices);
            }

            // Stops at the first device that has a CPU item; devices without one are skipped, and
            // the cast throws if its software is not PlcSoftware.
            foreach (var device in _devices)
            {
                // When no device has a CPU item, the loop ends with _deviceItem null and leaves
                // the scope list at its earlier value.
                _deviceItem = device.DeviceItems.FirstOrDefault(e => e.Classification == DeviceItemClassifications.CPU);
                if (_deviceItem == null)
                {
                    continue;
                }
                _plc = (PlcSoftware)_deviceItem.GetService<SoftwareContainer>().Software;
                // The PLC that was found becomes the only scope for the project update.
                _updateProjectScopes = new List<Siemens.Engineering.Library.Types.IUpdateProjectScope> { _plc };
                return;
            }
        }

        /// <summary>
        /// Retrieves the compiler services from all PlcSoftware
        /// </summary>
        /// <returns>The compiler services</returns>
        internal List<ICompilable> GetCompilerServices()
        {
            // Devices are gathered with the same traversal that GetFirstPlcSoftwareTarget uses:
            // root devices first, then the devices of each nested group.
            _devices = new List<Siemens.Engineering.HW.Device>();

            _devices.AddRange(_portal.LocalSessions[0].Project.Devices);

            _plcCompilerServices = new List<ICompilable>();

            var deviceGroups = new Stack<DeviceUserGroup>();

            foreach (var group in _portal.LocalSessions[0].Project.DeviceGroups)
            {
                deviceGroups.Push(group);
            }

            while (deviceGroups.Any())
            {
                var tmpGroup = deviceGroups.Pop();
                foreach (var group in tmpGroup.Groups)
                {
                    deviceGroups.Push(group);
                }
                _devices.AddRange(tmpGroup.Devices);
            }

            foreach (var device in _devices)
            {
                // Devices that return no compile service are skipped, so the returned list may be
                // empty.
                var compilerServiceTemp = device.GetService<ICompilable>();
                if (compilerServiceTemp != null)
                {
                    _plcCompilerServices.Add(compilerServiceTemp);
                }
            }

            return _plcCompilerServices;

        }

        /// <summary>
        /// Generates all compiler messages. For further processing a List is returned 
        /// with all items from the overall compiler report
        /// </summary>
        /// <param name="compilerResult"></param>
        /// <param name="logLevel"></param>
        /// <returns>List of compiler results</returns>
        /// <exception cref="OpennessAccessException">If there a problems with Openness</exception>
        internal List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            // Start a fresh result list for this report; GetSubEntries appends every accepted line
            // to it.
            _compilerResults = new List<string>();

            string messagePath = string.Empty;

            try
            {
                foreach (var compilerResultMessage in compilerResult.Messages)
                {
                    // A top-level message whose path is null, empty or only spaces reuses the
                    // prefix built for the last earlier message that had a path; before any such
                    // message the prefix is empty. Example: path "PLC_1" becomes the prefix "PLC_1
                    // > ".
                    if (compilerResultMessage.Path != null && !string.IsNullOrEmpty(compilerResultMessage.Path.Trim(' ')))
                    {
                        messagePath = compilerResultMessage.Path + " > ";
                    }
                    GetRootPaths(compilerResultMessage, messagePath, logLevel);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Engine errors are converted here without being logged; the caller decides
                // whether to log them.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return _compilerResults;
        }

        /// <summary>
        /// Get each root path from the overall compiler report message
        /// </summary>
        /// <param name="compilerResultMessage">A root item from the overall compiler report</param>
        /// <param name="rootPath">The path to the root item</param>
        /// <param name="logLevel"></param>
        internal void GetRootPaths(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
        {
            // Forwards each root message to GetSubEntries with the same prefix and level.
            GetSubEntries(compilerResultMessage, rootPath, logLevel);
        }

        /// <summary>
        /// With recursion gets all sub entries from the root compiler message item
        /// </summary>
        /// <param name="compilerResultMessage"></param>
        /// <param name="messagePath"></param>
        /// <param name="logLevel"></param>
        internal void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
        {
            // currentPath starts as the inherited prefix. For a leaf it becomes the output line,
            // and for a node with one child it is extended by that child's path.
            string currentPath = messagePath;

            // only leafs have valid description field, all non-leafs have an empty string 
            if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
            {
                // logLevel must match one of the case labels exactly, including case. Each line
                // has the form "state: prefix description"; for example, state Error with prefix
                // "PLC_1 > Main > " and description "Invalid operand" gives "Error: PLC_1 > Main >
                // Invalid operand". A leaf whose description contains "Compiling finished" is kept
                // at every level, even an unknown one.
                switch (logLevel)
                {
                    case "Error":
                        // in case CompilerResultState is Error or the compiling itself failed log that information
                        if (compilerResultMessage.State == CompilerResultState.Error || compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                            _compilerResults.Add(currentPath);
                        }
                        break;
                    case "Warning":
                        // in case CompilerResultState is Warning or the compiling itself failed log that information
                        if (compilerResultMessage.State == CompilerResultState.Warning || compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                            _compilerResults.Add(currentPath);
                        }
                        break;
                    case "Information":
                        // in case CompilerResultState is Information or the compiling itself failed log that information
                        if (compilerResultMessage.State == CompilerResultState.Information || compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                            _compilerResults.Add(currentPath);
                        }
                        break;
                    case "Success":
                        // in case CompilerResultState is Success or the compiling itself failed log that information
                        if (compilerResultMessage.State == CompilerResultState.Success || compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                            _compilerResults.Add(currentPath);
                        }
                        break;
                    case "All":
                        // log everything
                        currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                        _compilerResults.Add(currentPath);
                        break;
                    default:
                        // log at least if the compiling itself failed
                        if (compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            currentPath = compilerResultMessage.State.ToString() + ": " + currentPath + compilerResultMessage.Description;
                            _compilerResults.Add(currentPath);
                        }
                        break;
                }
            }
            else
            {
                // With several children, each child gets its own path appended through
                // GetRootPaths so siblings do not share one prefix.
                if (compilerResultMessage.Messages.Count > 1)
                {
                    foreach (var compilerResultSubMessage in compilerResultMessage.Messages)
                    {
                        if (compilerResultSubMessage.Path != null && !string.IsNullOrEmpty(compilerResultSubMessage.Path.Trim(' ')))
                        {
                            GetRootPaths(compilerResultSubMessage, currentPath + compilerResultSubMessage.Path + " > ", logLevel);
                        }
                        else
                        {
                            GetRootPaths(compilerResultSubMessage, currentPath, logLevel);
                        }
                    }
                }
                // With exactly one child, the path is extended in place and recursion goes
                // straight to GetSubEntries. A node with no children adds nothing to the results.
                if (compilerResultMessage.Messages.Count == 1)
                {
                    foreach (var compilerResultSubMessage in compilerResultMessage.Messages)
                    {
                        if (compilerResultSubMessage.Path != null && !string.IsNullOrEmpty(compilerResultSubMessage.Path.Trim(' ')))
                        {
                            currentPath += compilerResultSubMessage.Path + " > ";
                        }
                        GetSubEntries(compilerResultSubMessage, currentPath, logLevel);
                    }
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// All types of the library, or those named typeName in the root folder and the user folders.
        /// </summary>
        private List<Siemens.Engineering.Library.Types.LibraryType> SelectTypes(string typeName)
        {
            // Null and empty names both select every type.
            var types = new List<Siemens.Engineering.Library.Types.LibraryType>();
            if (!string.IsNullOrEmpty(typeName))
            {
                // Only the root folder's direct types are matched here; TraverseUserFolders
                // handles every folder below the root.
                types.AddRange(_globalLibrary.TypeFolder.Types.Where(t => t.Name == typeName));
                types.AddRange(TraverseUserFolders(_globalLibrary.TypeFolder.Folders, typeName));
                return types;
            }
            // Every folder is visited once through a stack, so types from deeper folders follow in
            // last-pushed, first-popped order.
            var folders = new Stack<Siemens.Engineering.Library.Types.LibraryTypeFolder>();
            folders.Push(_globalLibrary.TypeFolder);
            while (folders.Any())
            {
                var folder = folders.Pop();
                types.AddRange(folder.Types);
                foreach (var subFolder in folder.Folders)
                {
                    folders.Push(subFolder);
                }
            }
            return types;
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.UpdateLibrary"/>
        public void UpdateLibrary(string typeName, string libraryName, OpennessContracts.Enums.UpdateMode updateMode,
            OpennessContracts.Enums.DeleteMode deleteMode, OpennessContracts.Enums.ConflictMode conflictMode)
        {
            try
            {
                // The target is the open global library of that name, or every other writable open
                // one when no name is given; the modes have the host's values.
                var targets = string.IsNullOrEmpty(libraryName)
                    ? _portal.GlobalLibraries.Where(l => l != _globalLibrary && !l.IsReadOnly).ToList()
                    : new List<Siemens.Engineering.Library.GlobalLibrary> { _portal.GlobalLibraries.Find(libraryName)
                        ?? throw new OpennessAccessException($"The global library {libraryName} is not open.") };
                // The type selection is rebuilt for each target library. The "not open" error is
                // an OpennessAccessException, not an engine exception, so it bypasses the catch
                // below and is not logged there.
                foreach (var target in targets)
                {
                    _globalLibrary.UpdateLibrary(SelectTypes(typeName), target, (LibraryUpdateMode)updateMode,
                        (LibraryDeleteMode)deleteMode, (LibraryConflictMode)conflictMode);
                    _log.Info($"Library {target.Name} updated from {_globalLibrary.Name}");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.UpdateProject"/>
        public void UpdateProject(OpennessContracts.Enums.UpdateMode updateMode, OpennessContracts.Enums.DeleteMode deleteMode,
            OpennessContracts.Enums.ConflictMode conflictMode)
        {
            try
            {
                // The first PLC of the local session's project is the scope; every PLC is compiled afterwards.
                GetFirstPlcSoftwareTarget();
                // Every library type is pushed into the project. When no PLC was found, an empty
                // scope list is passed.
                _globalLibrary.UpdateProject(SelectTypes(null), _updateProjectScopes ?? new List<IUpdateProjectScope>(),
                    (LibraryUpdateMode)updateMode, (LibraryDeleteMode)deleteMode, (LibraryConflictMode)conflictMode);
                // Each compiler report is flattened at level "All", so every leaf message is
                // written to the info log, whatever its state.
                foreach (var compilerService in GetCompilerServices())
                {
                    foreach (var message in GetCompilerMessages(compilerService.Compile(), "All"))
                    {
                        _log.Info(message);
                    }
                }
                _log.Info($"Project updated from {_globalLibrary.Name}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.Save"/>
        /// <exception cref="OpennessAccessException"></exception>
        public void Save()
        {
            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary
                    ?? throw new OpennessAccessException($"The library {_globalLibrary.Name} cannot be saved.")).Save();
                _log.Info("Library saved!");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? String.Empty);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Upper limits on the archive name and on the full directory-plus-name path. Archive
        /// checks both before it touches the file system.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibrary.Archive"/>
        public void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            // check for invalid values
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");
            }

            DirectoryInfo dir = new DirectoryInfo(targetDirectoryPath);

            // The limit applies to the directory's full path joined with the bare name, before the
            // extension is added. Example: a 245-character directory, one separator and a
            // 6-character name make 252 characters, which is refused.
            if (Path.Combine(dir.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
            }

            // raise an exception if the directory does not exist
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"The directory {targetDirectoryPath} does not exist.");
            }

            // raise an exception the archive cannot be stored next to a directory with the same name
            if (Directory.Exists(Path.Combine(dir.FullName, archiveName)))
            {
                throw new InvalidOperationException($"The archive {archiveName} cannot be stored next to a directory with the same name.");
            }

            // The archive extension is ".z" followed by the library file's extension without its
            // dot. Example: name "Backup" and library file "Lib.abc" give "Backup.zabc".
            string archiveFileName = archiveName + ".z" + _globalLibrary.Path.Extension.Substring(1);

            string fullArchivePath = Path.Combine(dir.FullName, archiveFileName);

            // check if the current user has an existing archives with the same name
            if (File.Exists(fullArchivePath))
            {
                // An existing archive file is removed only when deleteExistingArchive is set;
                // otherwise the call fails before any archiving starts.
                if (deleteExistingArchive)
                {
                    _log.Info($"Delete existing archive file: {fullArchivePath}");
                    File.Delete(fullArchivePath);
                }
                else
                {
                    _log.Error($"The archive {fullArchivePath} already exists.");
                    throw new InvalidOperationException($"The archive {fullArchivePath} already exists.");
                }
            }

            // archive library
            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Archive(dir, archiveFileName, LibraryArchivationMode.DiscardRestorableDataAndCompressed);
                _log.Info($"Successfully archived project {archiveFileName}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Engine failures are logged with their trimmed message and rethrown as
                // OpennessAccessException.
                _log.Error(ex.Message?.Trim() ?? String.Empty);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        #endregion
    }
}
