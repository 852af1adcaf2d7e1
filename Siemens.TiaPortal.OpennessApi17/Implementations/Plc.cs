/*
 * Wraps one CPU device item and serves it through IPlc. It reads the CPU's name and online state,
 * goes online, downloads, compares with the online CPU, compiles, prints the safety summary, lists
 * the objects of its PlcSoftware and imports folders of files into that software. Most
 * software-side methods first get the PlcSoftware through CheckPlcSoftware. The listing methods
 * share one pattern: choose a start group from an optional folder path, walk the group tree with
 * an explicit stack, then wrap each found object in a contract type. The import methods recurse
 * over the file system, creating or reusing an engineering group for each subfolder after
 * importing that folder's own files. Engineering errors are mostly rethrown as
 * OpennessAccessException, while compile, module-description and safety-print failures are logged
 * and reported as false.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Siemens.Engineering.Safety;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Access to PLC objects.
    /// </summary>
    public sealed class Plc : BaseScripting, IPlc
    {
        #region Fields

        /// <summary>
        /// Logger used by every method of this instance. Compare and compile message lines are
        /// written at Info level, and failures at Error level, so the log is the only place where
        /// the details behind a true or false result can be read.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Plc));

        /// <summary>
        /// The attribute keeps this field out of debugger variable windows. It holds the CPU device
        /// item that every method starts from, and the constructor guarantees it is non-null and
        /// classified as CPU before any method can run.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plcHardware;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Plc"/> class of type <see cref="BaseScripting"/>.
        /// </summary>
        /// <param name="plcHardware"></param>
        internal Plc(DeviceItem plcHardware) : base(plcHardware)
        {
            // Null is rejected first, because the classification check below reads a property of
            // the argument and would otherwise fail with a NullReferenceException instead of a
            // clear argument error.
            _plcHardware = plcHardware ?? throw new ArgumentNullException(nameof(plcHardware));

            // Only a device item classified as CPU is accepted. Any other classification raises
            // ArgumentOutOfRangeException, so a Plc instance never wraps a device item of a
            // different kind.
            if (plcHardware.Classification != DeviceItemClassifications.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(plcHardware));
            }
        }

        /// <summary>
        /// Returning null from InitializeLifetimeService gives this remotable object an unlimited
        /// lease, so a client holding a proxy in another application domain does not lose it when a
        /// default lease runs out.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IBaseScripting

        /// <summary>
        /// Returns the name.
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            // Reading Name goes to the live engineering object, so engineering errors can occur
            // even for this simple property. They are translated into the contract exception, and
            // a null message stays null through the ?. operator before Trim.
            try
            {
                return _plcHardware.Name;
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }
        }

        #endregion

        #region IGetProperties

        /// <summary>
        /// Open the device editor
        /// </summary>
        public void OpenDeviceEditor()
        {
            try
            {
                // ShowInEditor is called on the owning Device rather than on the CPU item. The
                // loop therefore climbs the Parent links from the CPU until an ancestor is a
                // Device.
                IEngineeringObject parentEO = _plcHardware;

                // The loop has no counter or other exit; it ends only when the current object is a
                // Device.
                while (!(parentEO is Device))
                {
                    parentEO = ((IEngineeringInstance)parentEO).Parent;
                }

                // After the loop this test always succeeds; the pattern is used to get a typed
                // Device variable for the ShowInEditor call.
                if (parentEO is Device device)
                {
                    device.ShowInEditor();
                }
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }
        }
        #endregion

        /// <summary>
        /// Gets the current online state of the object.
        /// </summary>
        /// <returns></returns>
        public string GetOnlineState()
        {
            string stringReturn;
            try
            {
                // When the device item offers no OnlineProvider service, the ?. operator yields
                // null instead of throwing, so callers receive null rather than a state name such
                // as Online.
                stringReturn = _plcHardware.GetService<OnlineProvider>()?.State.ToString();
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }

            return stringReturn;
        }

        /// <summary>
        /// Go the object offline.
        /// </summary>
        public void GoOffline()
        {
            try
            {
                // Does nothing when the OnlineProvider service is missing, because of the ?.
                // operator; no error is raised in that case.
                _plcHardware.GetService<OnlineProvider>()?.GoOffline();
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }
        }

        /// <summary>
        /// Go online.
        /// </summary>
        /// <param name="mode">the mode e.g. RS_232, TCP_IP</param>
        /// <param name="pcInterface">the interface e.g. COM1, OneGigabitIntel...</param>
        /// <param name="ipAddress">The ip4 address which will only be used with mode=TCP_IP</param>
        /// <returns></returns>
        public string GoOnline(string mode, string pcInterface, string ipAddress)
        {
            string stringReturn;

            try
            {
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                ConnectionConfiguration configuration = onlineProvider.Configuration;
                // The connection is set up only while the provider reports no configuration. Once
                // IsConfigured is true, the mode, interface and address arguments are ignored and
                // the stored configuration is used for going online.
                if (!configuration.IsConfigured)
                {
                    // The mode is found by name, then the PC interface is found by name with 1
                    // passed as the interface number argument of Find. The address is then looked
                    // up under that interface.
                    ConfigurationPcInterface pcInterfaceConfig = configuration.Modes.Find(mode).PcInterfaces.Find(pcInterface, 1);
                    // An address not yet listed under the interface is created, so a first
                    // connection to a new IP address works without adding it to the project
                    // beforehand.
                    ConfigurationAddress addressConfig = pcInterfaceConfig.Addresses.Find(ipAddress);
                    if (addressConfig == null)
                    {
                        addressConfig = pcInterfaceConfig.Addresses.Create(ipAddress);
                    }
                    // Applying the address makes it the provider's connection configuration, which
                    // the GoOnline call below then uses.
                    configuration.ApplyConfiguration(addressConfig);
                }

                // The resulting OnlineState is converted to its enum name, for example Online,
                // because the contract returns states as strings.
                OnlineState result = onlineProvider.GoOnline();

                stringReturn = result.ToString();
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }

            return stringReturn;
        }

        /// <summary>
        /// Download to CPU
        /// </summary>
        /// <param name="mode">the mode e.g. RS_232, TCP_IP</param>
        /// <param name="pcInterface">the interface e.g. COM1, OneGigabitIntel...</param>
        /// <param name="ipAddress">The ip4 address which will only be used with mode=TCP_IP</param>
        /// <returns></returns>
        public string Download(string mode, string pcInterface, string ipAddress)
        {
            string stringReturn;

            try
            {
                // The mode, interface and address are resolved like in GoOnline, but from the
                // download provider's own configuration and on every call, with no IsConfigured
                // check.
                DownloadProvider downloadProvider = _plcHardware.GetService<DownloadProvider>();
                ConfigurationPcInterface pcInterfaceConfig = downloadProvider.Configuration.Modes.Find(mode).PcInterfaces.Find(pcInterface, 1);
                ConfigurationAddress addressConfig = pcInterfaceConfig.Addresses.Find(ipAddress);
                if (addressConfig == null)
                {
                    // A missing address entry is created under the interface, as in GoOnline, so a
                    // download to a new IP address needs no prior setup.
                    addressConfig = pcInterfaceConfig.Addresses.Create(ipAddress);
                }
                // The modules are stopped before the download and started again after it.
                DownloadResult result = downloadProvider.Download(
                    addressConfig,
                    delegate (DownloadConfiguration pPreCondition)
                    {
                        // The pre-download callback is called for configuration items; only
                        // StopModules items are answered, with StopAll, and every other item keeps
                        // its default selection.
                        if (pPreCondition is StopModules stopModules)
                        {
                            stopModules.CurrentSelection = StopModulesSelections.StopAll;
                        }
                    },
                    delegate (DownloadConfiguration pPostCondition)
                    {
                        // After the download only StartModules items are set, choosing StartModule
                        // so the CPU is started again; other post-download items keep their
                        // defaults.
                        if (pPostCondition is StartModules startModules)
                        {
                            startModules.CurrentSelection = StartModulesSelections.StartModule;
                        }
                    },
                    DownloadOptions.Hardware | DownloadOptions.Software);

                // The options request both hardware and software to be downloaded. The
                // DownloadResult is returned as its ToString text, so callers receive no
                // structured result.
                stringReturn = result.ToString();
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                // The engineering error is logged before it is rethrown.
                _log.Error(eException.Message?.Trim() ?? string.Empty);
                throw new OpennessAccessException(eException.Message?.Trim());
            }

            return stringReturn;
        }

        /// <summary>
        /// Copy all currently loaded files from a running PLC to a SIMATIC memory card in the subfolder UPLOAD_1.
        ///
        /// ATTENTION: Opening the Device Properties dialog of the PLC will be closed if this method completes successfully
        /// </summary>
        /// <param name="downloadDirectoryPath">The path of a valid memory card. Typically something like D:\SIMATIC.WLD</param>
        /// <returns>All files are downloaded Successfully (true/false)</returns>
        public string DownloadToMemoryCard(string downloadDirectoryPath)
        {
            // Always throws NotSupportedException, whatever path is passed; callers of this API
            // version must not rely on this operation.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Compares the local project with the plc online version
        /// </summary>
        /// <returns>True if the local and online version are different</returns>
        public bool CompareToOnline()
        {
            // Stays false when the CPU is not online or has no PlcSoftware. A false result
            // therefore means either no difference or no comparison at all.
            bool isContentDifferent = false;

            try
            {
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                // Comparing needs an existing online connection. This method does not go online
                // itself, so GoOnline has to be called before it for a comparison to happen.
                if (onlineProvider.State == OnlineState.Online)
                {
                    PlcSoftware sw = CheckPlcSoftware(_plcHardware);
                    if (sw != null)
                    {
                        // The software compare result is handed to a CompareHelper. Its message
                        // lines are logged at Info level first, and the difference flag is then
                        // read from the same helper instance.
                        var result = sw.CompareToOnline();
                        var comparehelper = new CompareHelper();
                        foreach (var compareMessage in comparehelper.GetCompareMessages(result))
                        {
                            _log.Info(compareMessage ?? string.Empty);
                        }

                        isContentDifferent = comparehelper.IsContentDifferent();
                    }
                }
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                throw new OpennessAccessException(eException.Message?.Trim());
            }
            return isContentDifferent;
        }

        /// <summary>
        /// Checks the PLC software of a certain device
        /// </summary>
        /// <param name="plcItem"></param>
        /// <returns></returns>
        private PlcSoftware CheckPlcSoftware(DeviceItem plcItem)
        {
            // Returns null instead of throwing when the device item has no SoftwareContainer, when
            // the container holds no software, or when that software is not PlcSoftware. Callers
            // treat null as no software.
            SoftwareContainer softwareContainer = plcItem.GetService<SoftwareContainer>();
            if (softwareContainer != null && softwareContainer.Software != null && softwareContainer.Software is PlcSoftware)
            {
                return softwareContainer.Software as PlcSoftware;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get all plc tag tables.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables([Optional] string folderPath)
        {
            // Without PlcSoftware the loop below is skipped and an empty list is returned, not
            // null.
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<PlcTagTable> tables = new List<PlcTagTable>();
            if (sw != null)
            {
                // Compositions are collected first and wrapped later, in a second loop. The
                // capacities of 16 are only initial sizes; both collections grow as needed.
                List<PlcTagTableComposition> plcTagTableCompositions = new List<PlcTagTableComposition>(16);
                Stack<PlcTagTableUserGroup> plcTagTableUserGroups = new Stack<PlcTagTableUserGroup>(16);

                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(folderPath);

                // An empty folder list starts the walk at the root. Only in this case are the
                // tables directly in the root group included, followed by every user group pushed
                // for the walk.
                if (folders.Count <= 0)
                {
                    plcTagTableCompositions.Add(sw.TagTableGroup.TagTables);
                    foreach (PlcTagTableUserGroup group in sw.TagTableGroup.Groups)
                    {
                        plcTagTableUserGroups.Push(group);
                    }
                }
                else
                {
                    // Each folder name is looked up among the children of the previous group.
                    // Example: folders A and B find A under the root, then B under A; if A is
                    // missing, the walk stops with null.
                    var i = 0;
                    PlcTagTableUserGroup plcTagTableGroup = sw.TagTableGroup.Groups.Find(folders[i++]);
                    while (plcTagTableGroup != null && i < folders.Count)
                    {
                        plcTagTableGroup = plcTagTableGroup.Groups.Find(folders[i++]);
                    }

                    // A path that does not resolve pushes nothing, so the result is an empty list
                    // rather than an error.
                    if (plcTagTableGroup != null)
                    {
                        plcTagTableUserGroups.Push(plcTagTableGroup);
                    }
                }

                // Depth-first walk: each popped group adds its own tables and pushes its children,
                // so every nested group below the start is reached. The order follows the stack,
                // not names.
                while (plcTagTableUserGroups.Count > 0)
                {
                    PlcTagTableUserGroup group = plcTagTableUserGroups.Pop();
                    plcTagTableCompositions.Add(group.TagTables);
                    foreach (PlcTagTableUserGroup userGroup in group.Groups)
                    {
                        plcTagTableUserGroups.Push(userGroup);
                    }
                }

                // Wrapping happens last, so the list starts with root tables when no folder was
                // given, followed by the groups in the order they were popped.
                foreach (PlcTagTableComposition composition in plcTagTableCompositions)
                {
                    foreach (Siemens.Engineering.SW.Tags.PlcTagTable table in composition)
                    {
                        tables.Add(new PlcTagTable(table));
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Get all program blocks.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks([Optional] string folderPath)
        {
            // Uses the same folder resolution and stack walk as GetPlcTagTables, applied to the
            // program block tree of the PlcSoftware.
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<ProgramBlock> blocks = new List<ProgramBlock>();
            if (sw != null)
            {
                List<PlcBlockComposition> plcBlockCompositions = new List<PlcBlockComposition>(16);
                Stack<PlcBlockUserGroup> plcBlockUserGroups = new Stack<PlcBlockUserGroup>(16);

                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(folderPath);

                if (folders.Count <= 0)
                {
                    // With no folder, blocks directly in the root block group are listed, together
                    // with all user groups below it.
                    plcBlockCompositions.Add(sw.BlockGroup.Blocks);
                    foreach (PlcBlockUserGroup group in sw.BlockGroup.Groups)
                    {
                        plcBlockUserGroups.Push(group);
                    }
                }
                else
                {
                    var i = 0;
                    // Resolves the folder path one name per level. Example: folders Main and
                    // Motors find Main under the root, then Motors inside Main; the first missing
                    // name leaves the group null.
                    PlcBlockUserGroup plcBlockGroup = sw.BlockGroup.Groups.Find(folders[i++]);
                    while (plcBlockGroup != null && i < folders.Count)
                    {
                        plcBlockGroup = plcBlockGroup.Groups.Find(folders[i++]);
                    }

                    // An unresolved path pushes nothing, so the result is empty.
                    if (plcBlockGroup != null)
                    {
                        plcBlockUserGroups.Push(plcBlockGroup);
                    }
                }

                // Every popped group adds its blocks and pushes its subgroups, so blocks at any
                // depth below the start group are listed.
                while (plcBlockUserGroups.Count > 0)
                {
                    PlcBlockUserGroup group = plcBlockUserGroups.Pop();
                    plcBlockCompositions.Add(group.Blocks);
                    foreach (PlcBlockUserGroup userGroup in group.Groups)
                    {
                        plcBlockUserGroups.Push(userGroup);
                    }
                }

                foreach (PlcBlockComposition composition in plcBlockCompositions)
                {
                    foreach (PlcBlock block in composition)
                    {
                        // Each engineering block is wrapped as a ProgramBlock; the wrapper
                        // receives the engineering object itself.
                        blocks.Add(new ProgramBlock(block));
                    }
                }
            }

            return blocks;
        }
        /// <summary>
        /// Get all System blocks
        /// In a multiple-project environment, the system group (PlcSystemBlockGroup) is non-deletable.
        /// </summary>
        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<SystemBlock> blocks = new List<SystemBlock>();
            if (sw != null)
            {
                List<PlcBlockComposition> plcBlockCompositions = new List<PlcBlockComposition>(16);
                Stack<PlcSystemBlockGroup> plcSystemBlockGroups = new Stack<PlcSystemBlockGroup>(16);
                // The system block tree is read only from the first entry of SystemBlockGroups.
                // When that collection is null or empty, nothing is walked and the empty list is
                // returned.
                if (sw.BlockGroup.SystemBlockGroups != null && sw.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    // The folder structure is requested for null, so callers cannot choose a start
                    // folder for system blocks.
                    ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(null);

                    if (folders.Count <= 0)
                    {
                        // With no folder, only the subgroups of the first system group are pushed;
                        // the blocks lying directly in that first system group are not added to
                        // the compositions.
                        foreach (var group in sw.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            plcSystemBlockGroups.Push(group);
                        }
                    }
                    else
                    {
                        var i = 0;
                        PlcSystemBlockGroup plcSystemBlockGroup = sw.BlockGroup.SystemBlockGroups[0].Groups.Find(folders[i++]);
                        while (plcSystemBlockGroup != null && i < folders.Count)
                        {
                            plcSystemBlockGroup = plcSystemBlockGroup.Groups.Find(folders[i++]);
                        }

                        // This push has no null check, unlike the other listing methods, so a null
                        // group would fail at group.Blocks after the Pop below.
                        plcSystemBlockGroups.Push(plcSystemBlockGroup);
                    }

                    while (plcSystemBlockGroups.Count > 0)
                    {
                        // Pop and push follow the same depth-first order as the user-tree walks,
                        // reaching system groups nested at any depth.
                        var group = plcSystemBlockGroups.Pop();
                        plcBlockCompositions.Add(group.Blocks);
                        foreach (PlcSystemBlockGroup userGroup in group.Groups)
                        {
                            plcSystemBlockGroups.Push(userGroup);
                        }
                    }

                    foreach (PlcBlockComposition composition in plcBlockCompositions)
                    {
                        foreach (PlcBlock block in composition)
                        {
                            // System blocks are wrapped as SystemBlock, not ProgramBlock, although
                            // both come from PlcBlock items.
                            blocks.Add(new SystemBlock(block));
                        }
                    }
                }
            }

            return blocks;
        }

        /// <summary>
        /// Get all user defined data types.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IUserDataType> GetUserDataTypes([Optional] string folderPath)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<UserDataType> types = new List<UserDataType>();
            if (sw != null)
            {
                List<PlcTypeComposition> plcTypeCompositions = new List<PlcTypeComposition>(16);
                Stack<PlcTypeUserGroup> plcTypeUserGroups = new Stack<PlcTypeUserGroup>(16);

                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(folderPath);

                if (folders.Count <= 0)
                {
                    // With no folder, the types directly in the root type group are listed along
                    // with all user groups.
                    plcTypeCompositions.Add(sw.TypeGroup.Types);
                    foreach (PlcTypeUserGroup group in sw.TypeGroup.Groups)
                    {
                        plcTypeUserGroups.Push(group);
                    }
                }
                else
                {
                    var i = 0;
                    // Folder names are resolved level by level through the user type groups; a
                    // missing name ends the walk with null.
                    PlcTypeUserGroup plcTypeGroup = sw.TypeGroup.Groups.Find(folders[i++]);
                    while (plcTypeGroup != null && i < folders.Count)
                    {
                        plcTypeGroup = plcTypeGroup.Groups.Find(folders[i++]);
                    }

                    // An unresolved folder path leaves the stack empty, so no user types are
                    // listed.
                    if (plcTypeGroup != null)
                    {
                        plcTypeUserGroups.Push(plcTypeGroup);
                    }
                }

                // Depth-first walk that adds the types of each popped group and pushes its
                // subgroups.
                while (plcTypeUserGroups.Count > 0)
                {
                    PlcTypeUserGroup group = plcTypeUserGroups.Pop();
                    plcTypeCompositions.Add(group.Types);
                    foreach (PlcTypeUserGroup userGroup in group.Groups)
                    {
                        plcTypeUserGroups.Push(userGroup);
                    }
                }

                // System data types are appended only for a full listing; with a folder path, only
                // user types in that subtree come back. Only the types directly in the first
                // system type group are read.
                if (sw.TypeGroup.SystemTypeGroups != null && sw.TypeGroup.SystemTypeGroups.Count > 0 &&
                    folders.Count <= 0)
                {
                    plcTypeCompositions.Add(sw.TypeGroup.SystemTypeGroups[0].Types);
                }

                foreach (PlcTypeComposition composition in plcTypeCompositions)
                {
                    foreach (PlcType type in composition)
                    {
                        // User and system types are both wrapped as UserDataType, so callers
                        // cannot tell them apart by their wrapper type.
                        types.Add(new UserDataType(type));
                    }
                }
            }

            return types;
        }

        /// <summary>
        /// Get all watch tables.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IWatchTable> GetPlcWatchTables([Optional] string folderPath)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<WatchTable> tables = new List<WatchTable>();
            if (sw != null)
            {
                // The stack is typed with the base group class so that root children and nested
                // user groups can be held alike; the same Groups tree also holds force tables.
                List<PlcWatchTableComposition> plcWatchTableCompositions = new List<PlcWatchTableComposition>(16);
                Stack<PlcWatchAndForceTableGroup> plcWatchAndForceTableGroups = new Stack<PlcWatchAndForceTableGroup>(16);

                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(folderPath);

                if (folders.Count <= 0)
                {
                    // With no folder, the watch tables directly in the root group are listed along
                    // with all user groups.
                    plcWatchTableCompositions.Add(sw.WatchAndForceTableGroup.WatchTables);
                    foreach (PlcWatchAndForceTableUserGroup group in sw.WatchAndForceTableGroup.Groups)
                    {
                        plcWatchAndForceTableGroups.Push(group);
                    }
                }
                else
                {
                    var i = 0;
                    // The folder path is resolved one level at a time through user groups; a
                    // missing name ends the walk with null.
                    PlcWatchAndForceTableUserGroup plcWatchAndForceTableGroup =
                        sw.WatchAndForceTableGroup.Groups.Find(folders[i++]);
                    while (plcWatchAndForceTableGroup != null && i < folders.Count)
                    {
                        plcWatchAndForceTableGroup = plcWatchAndForceTableGroup.Groups.Find(folders[i++]);
                    }

                    // An unresolved path leaves the stack empty, so the result is an empty list.
                    if (plcWatchAndForceTableGroup != null)
                    {
                        plcWatchAndForceTableGroups.Push(plcWatchAndForceTableGroup);
                    }
                }

                // Each popped group adds its watch tables and pushes its subgroups, covering all
                // nesting levels below the start.
                while (plcWatchAndForceTableGroups.Count > 0)
                {
                    PlcWatchAndForceTableGroup group = plcWatchAndForceTableGroups.Pop();
                    plcWatchTableCompositions.Add(group.WatchTables);
                    foreach (PlcWatchAndForceTableUserGroup userGroup in group.Groups)
                    {
                        plcWatchAndForceTableGroups.Push(userGroup);
                    }
                }

                foreach (PlcWatchTableComposition composition in plcWatchTableCompositions)
                {
                    foreach (PlcWatchTable watchTable in composition)
                    {
                        // Each engineering watch table is wrapped as a WatchTable for the contract
                        // interface.
                        tables.Add(new WatchTable(watchTable));
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Get force tables.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IForceTable> GetPlcForceTables()
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<ForceTable> tables = new List<ForceTable>();
            if (sw != null)
            {
                List<PlcForceTableComposition> plcForceTableCompositions = new List<PlcForceTableComposition>(16);
                Stack<PlcWatchAndForceTableGroup> plcWatchAndForceTableGroups = new Stack<PlcWatchAndForceTableGroup>(16);
                
                // The folder structure is built from null, so the walk is not restricted by a
                // caller-chosen folder.
                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(null);

                if (folders.Count <= 0)
                {
                    // Force tables in the root group are listed, then those of every user group
                    // reached by the walk.
                    plcForceTableCompositions.Add(sw.WatchAndForceTableGroup.ForceTables);
                    foreach (PlcWatchAndForceTableUserGroup group in sw.WatchAndForceTableGroup.Groups)
                    {
                        plcWatchAndForceTableGroups.Push(group);
                    }
                }
                else
                {
                    var i = 0;
                    PlcWatchAndForceTableUserGroup plcWatchAndForceTableGroup = sw.WatchAndForceTableGroup.Groups.Find(folders[i++]);
                    while (plcWatchAndForceTableGroup != null && i < folders.Count)
                    {
                        plcWatchAndForceTableGroup = plcWatchAndForceTableGroup.Groups.Find(folders[i++]);
                    }

                    plcWatchAndForceTableGroups.Push(plcWatchAndForceTableGroup);
                }

                while (plcWatchAndForceTableGroups.Count > 0)
                {
                    PlcWatchAndForceTableGroup group = plcWatchAndForceTableGroups.Pop();
                    // Force tables are read from the same watch-and-force groups that
                    // GetPlcWatchTables walks, taking ForceTables instead of WatchTables.
                    plcForceTableCompositions.Add(group.ForceTables);
                    foreach (PlcWatchAndForceTableUserGroup userGroup in group.Groups)
                    {
                        plcWatchAndForceTableGroups.Push(userGroup);
                    }
                }

                foreach (PlcForceTableComposition composition in plcForceTableCompositions)
                {
                    foreach (PlcForceTable forceTable in composition)
                    {
                        tables.Add(new ForceTable(forceTable));
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Get external sources.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IExternalSource> GetExternalSources([Optional] string folderPath)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<ExternalSource> sources = new List<ExternalSource>();
            if (sw != null)
            {
                List<PlcExternalSourceComposition> plcExternalSourceCompositions = new List<PlcExternalSourceComposition>(16);
                Stack<PlcExternalSourceGroup> plcExternalSourceGroups = new Stack<PlcExternalSourceGroup>(16);

                ReadOnlyCollection<string> folders = BasicHelper.GetFolderStructure(folderPath);

                if (folders.Count <= 0)
                {
                    // With no folder, the external sources of the root group are listed along with
                    // all user groups below it.
                    plcExternalSourceCompositions.Add(sw.ExternalSourceGroup.ExternalSources);
                    foreach (PlcExternalSourceUserGroup group in sw.ExternalSourceGroup.Groups)
                    {
                        plcExternalSourceGroups.Push(group);
                    }
                }
                else
                {
                    var i = 0;
                    // The folder path is resolved level by level through external source user
                    // groups; the first missing name yields null.
                    PlcExternalSourceUserGroup plcExternalSourceGroup = sw.ExternalSourceGroup.Groups.Find(folders[i++]);
                    while (plcExternalSourceGroup != null && i < folders.Count)
                    {
                        plcExternalSourceGroup = plcExternalSourceGroup.Groups.Find(folders[i++]);
                    }

                    // An unresolved path pushes nothing, so the result is empty.
                    if (plcExternalSourceGroup != null)
                    {
                        plcExternalSourceGroups.Push(plcExternalSourceGroup);
                    }
                }

                while (plcExternalSourceGroups.Count > 0)
                {
                    // Depth-first walk adding the sources of each popped group and pushing its
                    // subgroups.
                    PlcExternalSourceGroup group = plcExternalSourceGroups.Pop();
                    plcExternalSourceCompositions.Add(group.ExternalSources);
                    foreach (PlcExternalSourceUserGroup userGroup in group.Groups)
                    {
                        plcExternalSourceGroups.Push(userGroup);
                    }
                }

                foreach (PlcExternalSourceComposition composition in plcExternalSourceCompositions)
                {
                    foreach (PlcExternalSource externalSource in composition)
                    {
                        sources.Add(new ExternalSource(externalSource));
                    }
                }
            }

            return sources;
        }

        /// <summary>
        /// Get technology objects.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<ITechnologyObject> GetTechnologyObjects([Optional] string folderPath)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<TechnologyObject> technologyObjects = new List<TechnologyObject>();
            if (sw != null)
            {
                List<TechnologicalInstanceDBComposition> technologyObjectCompositions = new List<TechnologicalInstanceDBComposition>(16);
                // Only the top-level technological object composition is read; no group tree is
                // walked here.
                technologyObjectCompositions.Add(sw.TechnologicalObjectGroup.TechnologicalObjects);
                foreach (TechnologicalInstanceDBComposition composition in technologyObjectCompositions)
                {
                    foreach (TechnologicalInstanceDB technologyObject in composition)
                    {
                        technologyObjects.Add(new TechnologyObject(technologyObject));
                    }
                }
            }

            return technologyObjects;
        }

        /// <summary>
        /// Get software units.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<ISoftwareUnit> GetSoftwareUnits()
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            List<SoftwareUnit> softwareUnits = new List<SoftwareUnit>();
            if (sw != null)
            {
                // Units come from the PlcUnitProvider service of the software. A PLC without this
                // service returns an empty list.
                PlcUnitProvider plcUnitProvider = sw.GetService<PlcUnitProvider>();
                if (plcUnitProvider != null)
                {
                    List<PlcUnitComposition> unitCompositions = new List<PlcUnitComposition>(16);
                    // Only the units directly in the unit group are listed, each wrapped as a
                    // SoftwareUnit.
                    unitCompositions.Add(plcUnitProvider.UnitGroup.Units);
                    foreach (PlcUnitComposition composition in unitCompositions)
                    {
                        foreach (PlcUnit softwareUnit in composition)
                        {
                            softwareUnits.Add(new SoftwareUnit(softwareUnit));
                        }
                    }
                }
            }

            return softwareUnits;
        }

        /// <summary>
        /// Gets domain safety administration
        /// </summary>
        /// <returns></returns>
        public ISafetyAdministration GetSafetyAdministration()
        {
            // Returns null when the device item offers no SafetyAdministration service. The
            // wrapper receives the CPU device item as well as the service.
            Siemens.Engineering.Safety.SafetyAdministration safetyAdmin = _plcHardware.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
            if (safetyAdmin != null)
                {
                return new OpennessApi17.Implementations.SafetyAdministration(safetyAdmin, _plcHardware);
            }

            return null;
        }

        /// <summary>
        /// Checks if ModuleDescription update is necessary and executes the ModuleDescription update
        /// </summary>
        /// <returns></returns>
        public bool UpdateModuleDescription()
        {
            _log.Info($"Start updating ModuleDescription: {_plcHardware.Name}");
            try
            {
                // A safety login is attempted first. Its failure is only logged, and the module
                // description update still runs afterwards.
                BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
            }
            catch (Exception e)
            {
                _log.Error($"ERROR: Login to safety failed: {e}");
            }

            ModuleDescriptionUpdater moduleDescriptionUpdater =
                _plcHardware.GetService<ModuleDescriptionUpdater>();
            // The update runs only when the service exists and reports CanUpdate. Otherwise false
            // is returned, the same value as a failed update.
            if (moduleDescriptionUpdater != null && moduleDescriptionUpdater.CanUpdate)
            {
                try
                {
                    // The updater's boolean is returned. The Info line is written whenever the
                    // call returns without an exception, whatever that boolean is.
                    bool result = moduleDescriptionUpdater.UpdateModuleDescription();
                    _log.Info($"Upgrade ModuleDescription successful: {_plcHardware.Name}");
                    return result;
                }
                catch (Exception e)
                {
                    _log.Error($"ERROR: Upgrade Module Description failed: {_plcHardware.Name}");
                    _log.Error(e.ToString());
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compiles the hardware of the device
        /// </summary>
        public bool CompileHardware()
        {
            // The header line is logged before compiling; the message lines follow it in the log.
            _log.Info("Compile the hardware. Result: ");
            CompilerResult result = null;
            // The compile service is fetched before the try block, so an exception while getting
            // it is not converted into a false result.
            var hwCompilable = _plcHardware.GetService<ICompilable>();
            var compileMessages = new List<string>();

            var compilerHelper = new CompilerHelper();
            try
            {
                // A missing compile service only logs a warning; result then stays null and no
                // message lines are logged.
                if (hwCompilable != null)
                {
                    result = hwCompilable.Compile();
                }
                else
                {
                    _log.Warn($"Warning: Device {_plcHardware.Name} has not compiler service available");
                }
            }
            catch (Exception e)
            {
                // An exception while compiling returns false, as a failed compile does.
                _log.Error($"ERROR: Compile failed with the following message: {e}");
                return false;
            }

            if (result != null)
            {
                // Messages are extracted per category in the order Warning, Error, Success, and
                // Distinct drops lines that appear more than once.
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    List<string> warningMessages = compilerHelper.GetCompilerMessages(result, "Warning");
                    List<string> errorMessages = compilerHelper.GetCompilerMessages(result, "Error");
                    List<string> successMessages = compilerHelper.GetCompilerMessages(result, "Success");

                    compileMessages.AddRange(warningMessages);
                    compileMessages.AddRange(errorMessages);
                    compileMessages.AddRange(successMessages);

                    compileMessages = compileMessages.Distinct().ToList();
                }

                // All lines are logged at Info level, whatever their severity.
                foreach (var compileMessage in compileMessages)
                {
                    _log.Info(compileMessage ?? string.Empty);
                }
            }

            // True when the messages the helper extracted hold no error.
            return !compilerHelper.IsCompileFailed();
        }

        /// <summary>
        /// Compiles the software of the Plc
        /// </summary>
        /// <returns></returns>
        public bool CompileSoftware()
        {
            // A CPU without PlcSoftware skips compiling entirely and returns false.
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            if (sw != null)
            {
                _log.Info($"Compile the software of the {_plcHardware.Name}. Result:");
                var compileMessages = new List<string>();
                var compilerHelper = new CompilerHelper();
                CompilerResult result = null;
                // ICompilable is taken from the PlcSoftware here, not from the device item as in
                // CompileHardware, so only the program is compiled.
                var swCompilable = sw.GetService<ICompilable>();

                try
                {
                    // Unlike UpdateModuleDescription, the safety login runs inside the try block,
                    // so a login failure is logged, no compile is attempted, and false is
                    // returned.
                    BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
                    if (swCompilable != null)
                    {
                        result = swCompilable.Compile();
                    }
                    else
                    {
                        _log.Warn($"Warning: Device {_plcHardware.Name} has not compiler service available");
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"ERROR: Compile PlcSoftware failed with the following message:{e}");
                    return false;
                }

                if (result != null)
                {
                    if (result.Messages != null && result.Messages.Count > 0)
                    {
                        // Messages are collected and logged in the same way as in CompileHardware:
                        // Warning, then Error, then Success, with duplicates dropped.
                        List<string> warningMessages = compilerHelper.GetCompilerMessages(result, "Warning");
                        List<string> errorMessages = compilerHelper.GetCompilerMessages(result, "Error");
                        List<string> successMessages = compilerHelper.GetCompilerMessages(result, "Success");

                        compileMessages.AddRange(warningMessages);
                        compileMessages.AddRange(errorMessages);
                        compileMessages.AddRange(successMessages);

                        compileMessages = compileMessages.Distinct().ToList();
                    }
                    
                    foreach (var compilerMessage in compileMessages)
                    {
                        _log.Info(compilerMessage ?? string.Empty);
                    }
                }

                // As with the hardware compile, true means compiled without errors.
                return !compilerHelper.IsCompileFailed();
            }

            // A CPU without PlcSoftware has nothing compiled.
            return false;
        }

        /// <summary>
        /// Upgrades the hardware
        /// </summary>
        /// <param name="full">Includes upgrade of the compiler version of the PLC software</param>
        public void UpgradeHardware(bool full)
        {
            // Always throws NotSupportedException, whatever the value of full.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Imports blocks including sub directories from aml, scl and db files
        /// </summary>
        /// <param name="importRootDirectory">The root import folder path</param>
        public void ImportBlocks(string importRootDirectory)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            // Block import is handed to DependencyResolver, which gets the device item and, below,
            // the root block group, external source group and import folder.
            var resolver = new DependencyResolver(_plcHardware);
            resolver.ParseAndImport(sw.BlockGroup, sw.ExternalSourceGroup, importRootDirectory);
        }

        /// <summary>
        /// Imports PlcTags from xml files including sub directories
        /// </summary>
        /// <param name="importRootDirectory">The root import folder path</param>
        public void ImportPlcTags(string importRootDirectory)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            // Files of the root folder go into the root tag table group; each subfolder is
            // mirrored as a tag table user group of the same name.
            CreateTagGroupAndImportFiles(sw.TagTableGroup, importRootDirectory);
        }

        /// <summary>
        /// Imports DataTypes from xml files including sub directories
        /// </summary>
        /// <param name="importRootDirectory">The root import folder path</param>
        public void ImportDataTypes(string importRootDirectory)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            // Data types of the root folder go into the root type group; .udt sources pass through
            // the software's external source group.
            CreateTypeGroupsAndImportFiles(sw.TypeGroup, sw.ExternalSourceGroup, importRootDirectory);
        }

        /// <summary>
        /// Import WatchTables from aml files including sub directories
        /// </summary>
        /// <param name="importRootDirectory">The root import folder path</param>
        public void ImportWatchTables(string importRootDirectory)
        {
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            // Imports the root folder's files into the root watch-and-force group, then recurses
            // into its subfolders.
            CreateWatchTableGroupsAndImportFiles(sw.WatchAndForceTableGroup, importRootDirectory);
        }

        /// <summary>
        /// Imports the SoftwareUnits including sub directories
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportSoftwareUnits(string importRootDirectory)
        {
            try
            {
                // The unit composition is resolved once; each direct subfolder of the root then
                // becomes one new unit named after that folder.
                PlcUnitComposition units = CheckPlcSoftware(_plcHardware).GetService<PlcUnitProvider>().UnitGroup.Units;
                // Files directly in the root folder are ignored; only its subfolders are read,
                // each as one unit.
                string[] dirs = Directory.GetDirectories(importRootDirectory);
                foreach (string dir in dirs)
                {
                    string unitName = Path.GetFileName(dir);
                    PlcUnit plcUnit = units.Create(unitName);
                    // Only a file named SoftwareUnitConfiguration.xml inside the unit folder is
                    // read for the unit's author, name and relations.
                    foreach (string file in Directory.GetFiles(dir, "SoftwareUnitConfiguration.xml"))
                    {
                        // The relations file may rename the unit, so the unit Create returned is
                        // used below rather than a lookup under the folder name.
                        ImportRelations(file, plcUnit);
                    }

                    foreach (string directory in Directory.GetDirectories(dir))
                    {
                        // Subfolders are dispatched by exact, case-sensitive name. Any other
                        // folder name is skipped without a message.
                        switch (Path.GetFileName(directory))
                        {
                            case "Program blocks":
                                CreateBlockGroupsAndImportFiles(plcUnit.BlockGroup, plcUnit.ExternalSourceGroup, directory);
                                break;
                            case "PLC tags":
                                CreateTagGroupAndImportFiles(plcUnit.TagTableGroup, directory);
                                break;
                            case "PLC data types":
                                CreateTypeGroupsAndImportFiles(plcUnit.TypeGroup, plcUnit.ExternalSourceGroup, directory);
                                // Named value types are copied after the data types are imported,
                                // using the unit's current name, which the relations file may have
                                // changed.
                                ImportNamedValueTypes(plcUnit.Name, directory);
                                break;
                        }
                    }
                }
            }
            catch (Exception eException) when (eException is EngineeringException || eException is NonRecoverableException)
            {
                // Only engineering exceptions are caught here. IO errors from the Directory calls
                // and OpennessAccessException from the helpers pass through unchanged.
                var opennessError = new OpennessAccessException(eException.Message?.Trim());
                _log.Error(string.Empty, opennessError);
                throw opennessError;
            }
        }

        /// <summary>
        /// Generates a safety summary as a pdf file at the specified path or next to the plc project
        /// </summary>
        /// <param name="fullOutputPath">Full file path of the pdf generation. If no path is provided, the pdf is being generated next to the plc project.</param>
        /// <returns></returns>
        public bool SafetyPrint([Optional] string fullOutputPath)
        {
            bool success = false;
            FileInfo file = null;
            try
            {
                // Without the SafetyPrintout service nothing is printed and false is returned.
                SafetyPrintout safetyPrintout = _plcHardware.GetService<SafetyPrintout>();
                if (safetyPrintout != null)
                {
                    _log.Info("Start safety printout...");
                    // A caller-supplied path is used as given; a null or empty path selects the
                    // default location next to the project.
                    if (!string.IsNullOrEmpty(fullOutputPath) )
                    {
                        file = new FileInfo( fullOutputPath );
                        // Both branches print a PDF with the same layout name and the
                        // VisibleProteffo option; only the target file differs.
                        success = safetyPrintout.Print(
                                   SafetyPrintoutFilePrinter.PDF, file, "DocuInfo_Simple_A4_Landscape", SafetyPrintoutOption.VisibleProteffo );
                    }
                    else
                    {
                        // Example: for a CPU named PLC_1 the file is
                        // UserFiles\F-Printout_PLC_1.pdf in the project folder. Without a parent
                        // project, nothing is printed and false is returned.
                        var project = BasicHelper.GetParentProject(_plcHardware);
                        if (project != null)
                        {
                            file = new FileInfo(Path.Combine(project.Path.Directory.FullName, "UserFiles", $"F-Printout_{_plcHardware.Name}.pdf"));
                            success = safetyPrintout.Print(
                                SafetyPrintoutFilePrinter.PDF, file, "DocuInfo_Simple_A4_Landscape", SafetyPrintoutOption.VisibleProteffo );
                        }
                    }

                    // Success is logged with the target file; a false result from Print is not
                    // logged here.
                    if (success)
                    {
                        _log.Info($"Successfully generated safety summary: {file}");
                    }
                    
                }

                return success;
            }
            catch (Exception eException)
            {
                // Every exception is caught and logged with an error object built from its
                // message; nothing is rethrown, and the method returns false.
                var opennessError = new OpennessAccessException(eException.Message?.Trim());
                _log.Error(" ", opennessError);
            }

            return false;
        }

        public void ImportRelations(string fileName, PlcUnit plcUnit)
        {
            // Reads the unit configuration file into a SoftwareUnitConfiguration. Author and name
            // are copied to the unit, then one relation is created per entry.
            var unitConfiguration = BasicHelper.ReadXml<SoftwareUnitConfiguration>(fileName);
            plcUnit.Author = unitConfiguration.Author;
            // The unit is renamed before its relations are created, so it carries the file's name
            // from this point on.
            plcUnit.Name = unitConfiguration.Name;
            foreach (var relationship in unitConfiguration.Relations)
            {
                switch (relationship.RelationType)
                {
                    // Contract kinds map to engineering kinds: SoftwareUnit to Order, NonUnitDB to
                    // Reference, and TODB to Package. RelatedObject is passed to Create unchanged.
                    case OpennessContracts.Enums.UnitRelationType.SoftwareUnit:
                        plcUnit.Relations.Create(relationship.RelatedObject, Engineering.SW.Units.UnitRelationType.Order);
                        break;
                    case OpennessContracts.Enums.UnitRelationType.NonUnitDB:
                        plcUnit.Relations.Create(relationship.RelatedObject,
                            Engineering.SW.Units.UnitRelationType.Reference);
                        break;
                    case OpennessContracts.Enums.UnitRelationType.TODB:
                        plcUnit.Relations.Create(relationship.RelatedObject, Engineering.SW.Units.UnitRelationType.Package);
                        break;
                    // Any relation type outside SoftwareUnit, NonUnitDB and TODB throws, and relations
                    // created before that point are kept.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(relationship.RelationType), relationship.RelationType, null);
                }
            }
        }

        /// <summary>
        /// Imports the TechnologyObjects including sub directories
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportTechnologyObjects(string importRootDirectory)
        {
            // No null check; for a CPU without software the first file fails inside the try, and
            // the catch logs it and rethrows it as OpennessAccessException.
            PlcSoftware sw = CheckPlcSoftware(_plcHardware);
            try
            {
                // Every file in the folder is imported, whatever its extension; subfolders are not
                // read. The first failing file stops the loop, and the error is logged and handed
                // to the caller.
                foreach (string file in Directory.GetFiles(importRootDirectory))
                {
                    // ImportOptions.Override replaces an existing technological object of the same
                    // name instead of failing on it.
                    sw.TechnologicalObjectGroup.TechnologicalObjects.Import(new FileInfo(file), ImportOptions.Override);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message ?? string.Empty);
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }
        #region Private methods

        /// <summary>
        /// Files of a folder are imported before its subfolders are mirrored. Together with
        /// CreateBlockGroupsInTiaPortal this recurses to any depth, one block user group per
        /// directory.
        /// </summary>
        private void
            CreateBlockGroupsAndImportFiles(PlcBlockGroup plcBlockGroup,
                PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            // The catch filter lets OpennessAccessException from a nested call pass through
            // untouched, so each failure is logged and wrapped only at the deepest level.
            try
            {
                ImportBlockFiles(plcBlockGroup, plcExternalSourceGroup, directory);
                CreateBlockGroupsInTiaPortal(plcBlockGroup, plcExternalSourceGroup, directory);
            }
            catch (Exception e) when (!(e is OpennessAccessException))
            {
                // Any failure is logged and handed to the caller, and it skips the rest of this
                // folder and its subfolders.
                _log.Error(e.Message ?? string.Empty);
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        private void CreateBlockGroupsInTiaPortal(
            PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            // Each subdirectory maps to a block user group of the same name: an existing group is
            // reused, a missing one is created, and the recursion continues into it.
            foreach (string userGroup in Directory.GetDirectories(directory))
            {
                if (plcBlockGroup.Groups.Find(Path.GetFileName(userGroup)) == null)
                {
                    PlcBlockUserGroup createdGroup =
                        plcBlockGroup.Groups.Create(Path.GetFileName(userGroup));
                    CreateBlockGroupsAndImportFiles(createdGroup, plcExternalSourceGroup,
                        userGroup);
                }
                else
                {
                    // Find is called a second time here to get the group already known to exist
                    // from the first lookup.
                    CreateBlockGroupsAndImportFiles(plcBlockGroup.Groups.Find(
                            Path.GetFileName(userGroup)), plcExternalSourceGroup,
                        userGroup);
                }
            }
        }

        private static void ImportBlockFiles(PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                // Only files ending in .xml, .scl and .db are imported. The check is case-sensitive,
                // so ".XML" is skipped.
                if (file.EndsWith(".xml"))
                {
                    // XML exports are imported with Override, and the options ignore structural
                    // changes, missing referenced objects and unit attributes, so blocks whose
                    // references are not yet in the project can still load.
                    plcBlockGroup.Blocks.Import(new FileInfo(file), ImportOptions.Override,
                        SWImportOptions.IgnoreStructuralChanges | SWImportOptions.IgnoreMissingReferencedObjects |
                        SWImportOptions.IgnoreUnitAttributes);
                }

                // No file can match both checks, so each file is handled at most once; files with
                // any other ending are skipped.
                if (file.EndsWith(".scl") || file.EndsWith(".db"))
                {
                    ImportSource(plcBlockGroup, plcExternalSourceGroup, file);
                }
            }
        }

        internal static void ImportSource(PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string file)
        {
            // Internal and static, so callers outside this class reuse it. One file becomes a
            // temporary external source, named only by its file name, that generates blocks and is
            // then deleted.
            plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);
            // The root block group has no user group target, so blocks are generated at the
            // default location there, as for data types.
            PlcExternalSource source = plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file));
            if (plcBlockGroup is PlcBlockUserGroup plcBlockUserGroup)
            {
                // KeepOnError keeps the blocks already generated even when generation reports
                // errors.
                source.GenerateBlocksFromSource(plcBlockUserGroup, GenerateBlockOption.KeepOnError);
            }
            else
            {
                source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
            }
            // The source is looked up again by name and deleted, which frees the name for the next
            // file. If generation throws, this line is not reached and the source stays in the
            // project.
            plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file)).Delete();
        }

        internal void CreateTagGroupAndImportFiles(PlcTagTableGroup plcTagTableGroup, string directory)
        {
            try
            {
                // Every file in the folder is imported as a tag table, whatever its extension,
                // with Override replacing tables of the same name.
                foreach (string file in Directory.GetFiles(directory))
                {
                    plcTagTableGroup.TagTables.Import(new FileInfo(file), ImportOptions.Override);
                }

                // Subfolders are processed after the files, through
                // CreatePlcTagTableGroupsInTiaPortal, which calls back into this method for each
                // one.
                CreatePlcTagTableGroupsInTiaPortal(plcTagTableGroup, directory);
            }
            catch (Exception e) when (!(e is OpennessAccessException))
            {
                // Any failure is logged and handed to the caller, and it skips the rest of this
                // folder and its subfolders.
                _log.Error(e.Message ?? string.Empty);
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        private void CreatePlcTagTableGroupsInTiaPortal(PlcTagTableGroup plcTagTableGroup,
            string directory)
        {
            foreach (string userGroup in Directory.GetDirectories(directory))
            {
                // A tag table user group named after the subdirectory is reused when present,
                // otherwise created, before recursing into it.
                if (plcTagTableGroup.Groups.Find(Path.GetFileName(userGroup)) == null)
                {
                    PlcTagTableUserGroup createdGroup = plcTagTableGroup.Groups.Create(Path.GetFileName(userGroup));
                    CreateTagGroupAndImportFiles(createdGroup, userGroup);
                }
                else
                {
                    CreateTagGroupAndImportFiles(plcTagTableGroup.Groups.Find(Path.GetFileName(userGroup)), userGroup);
                }
            }
        }

        private void CreateTypeGroupsAndImportFiles(PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            try
            {
                // The folder's own type files come first, then each subfolder is mirrored as a
                // type user group and processed the same way.
                ImportTypeFiles(plcTypeGroup, plcExternalSourceGroup, directory);

                CreateTypeGroupsInTiaPortal(plcTypeGroup, plcExternalSourceGroup, directory);
            }
            catch (Exception e) when (!(e is OpennessAccessException))
            {
                // Any failure is logged and handed to the caller, and it skips the rest of this
                // folder and its subfolders.
                _log.Error(e.Message ?? string.Empty);
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Nvts cannot be imported via api so they are being copied for the api to be advised by the file content monitor to import.
        /// </summary>
        ///<param name="unitName">The name of the unit</param> 
        /// <param name="importRootDirectory">the root import folder path</param>
        private void ImportNamedValueTypes(string unitName, string importRootDirectory)
        {
            var plcItemName = _plcHardware.Name;
            var project = BasicHelper.GetParentProject(_plcHardware);

            // Nothing is copied when the CPU has no name or no parent project is found.
            if (plcItemName != null && project is not null)
            {
                // Target folder: src, CPU name, UNITS, unit name and TYPES under the project's
                // folder. Example: a project in C:\Work\Proj, CPU PLC_1 and unit Motor give
                // C:\Work\Proj\src\PLC_1\UNITS\Motor\TYPES.
                string srcPath = Path.Combine(project.Path.Directory.FullName, "src", plcItemName, "UNITS", unitName, "TYPES");

                string searchPattern = "*.nvt";

                // Subdirectories are listed recursively before any copy, so the list covers every
                // nesting level under the import folder.
                string[] directories = Directory.GetDirectories(importRootDirectory, "*", SearchOption.AllDirectories);
                
                // Top-level .nvt files are copied flat into the target folder, which is created on
                // first use; files of the same name there are overwritten.
                foreach (var file in Directory.EnumerateFiles(importRootDirectory, searchPattern))
                {
                    if (!string.IsNullOrEmpty(file))
                    {
                        if (!Directory.Exists(srcPath))
                        {
                            Directory.CreateDirectory(srcPath);
                        }

                        File.Copy(file, Path.Combine(srcPath, Path.GetFileName(file)), true);
                    }
                }

                // Files in subfolders are gathered first and copied in a second pass that keeps
                // their relative folders.
                var subfolderFilePaths = new List<string>();
                foreach (var directory in directories)
                {
                    foreach (var file in Directory.EnumerateFiles(directory, searchPattern))
                    {
                        subfolderFilePaths.Add(file);
                    }
                }

                foreach (var file in subfolderFilePaths)
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    // The path is split on its separators, and the parts after the "PLC data
                    // types" folder are rebuilt under the target. When that folder name is not in
                    // the path, IndexOf returns -1 and the whole path is used.
                    string[] directoriesStructure = Path.GetDirectoryName(file).Split('\\', '/');
                    var subDirectories = new List<string>();
                    // Example: a file in C:\Imp\Motor\PLC data types\Drives splits into parts
                    // ending with "PLC data types" and "Drives", so subDirectories holds only
                    // Drives.
                    int index = Array.IndexOf(directoriesStructure, "PLC data types");
                    var joinPath = string.Empty;
                    for (int i = index + 1; i < directoriesStructure.Length; i++)
                    {
                        subDirectories.Add(directoriesStructure[i]);
                    }

                    // The destination comes from BuildPath, given the target folder, the relative
                    // subfolders, the file name and the extension nvt; its parent folder is
                    // created below when missing.
                    joinPath = BasicHelper.BuildPath(srcPath, subDirectories, fileName, "nvt");
                    if (!Directory.Exists(Path.GetDirectoryName(joinPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(joinPath) ?? string.Empty);
                    }

                    // Overwrite is enabled, so a repeated import replaces earlier copies.
                    File.Copy(file, joinPath, true);
                }
            }
        }

        private void CreateTypeGroupsInTiaPortal(PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            foreach (string userGroup in Directory.GetDirectories(directory))
            {
                // Each subdirectory is matched to a type user group of the same name, created when
                // missing, and processed recursively.
                if (plcTypeGroup.Groups.Find(Path.GetFileName(userGroup)) == null)
                {
                    PlcTypeUserGroup createdGroup = plcTypeGroup.Groups.Create(Path.GetFileName(userGroup));
                    CreateTypeGroupsAndImportFiles(createdGroup, plcExternalSourceGroup, userGroup);
                }
                else
                {
                    CreateTypeGroupsAndImportFiles(plcTypeGroup.Groups.Find(Path.GetFileName(userGroup)),
                        plcExternalSourceGroup,
                        userGroup);
                }
            }
        }

        private static void ImportTypeFiles(PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (file.EndsWith(".xml"))
                {
                    // XML types are imported with Override and ignore missing references and unit
                    // attributes; unlike block import, structural changes are not ignored.
                    plcTypeGroup.Types.Import(new FileInfo(file), ImportOptions.Override,
                        SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);
                }

                // .udt files pass through a temporary external source like ImportSource. In the
                // system type group the types are generated at the default place, otherwise into
                // the given group.
                if (file.EndsWith(".udt"))
                {
                    plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);
                    PlcExternalSource source = plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file));
                    if (plcTypeGroup is PlcTypeSystemGroup)
                    {
                        source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                    }
                    else
                    {
                        // Any group that is not the system group is cast to PlcTypeUserGroup to
                        // pass it as the generation target.
                        source.GenerateBlocksFromSource((PlcTypeUserGroup)plcTypeGroup, GenerateBlockOption.KeepOnError);
                    }

                    // The temporary source is removed once generation has finished, freeing its
                    // name for the next .udt file.
                    plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file)).Delete();
                }
            }
        }

        private void CreateWatchTableGroupsAndImportFiles(PlcWatchAndForceTableGroup plcWatchAndForceTableGroup,
            string directory)
        {
            try
            {
                // Every file in the folder is imported as a watch table, whatever its extension;
                // force tables are not imported by this path.
                foreach (string file in Directory.GetFiles(directory))
                {
                    plcWatchAndForceTableGroup.WatchTables.Import(new FileInfo(file), ImportOptions.Override);
                }

                CreatePlcWatchAndForceTableGroupsInTiaPortal(plcWatchAndForceTableGroup, directory);
            }
            catch (Exception e) when (!(e is OpennessAccessException))
            {
                // Any failure is logged and handed to the caller, and it skips the rest of this
                // folder and its subfolders.
                _log.Error(e.Message ?? string.Empty);
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        private void CreatePlcWatchAndForceTableGroupsInTiaPortal(
            PlcWatchAndForceTableGroup plcWatchAndForceTableGroup, string directory)
        {
            foreach (string userGroup in Directory.GetDirectories(directory))
            {
                // A watch-and-force user group named after the subdirectory is reused when
                // present, otherwise created, and the recursion then imports that subdirectory
                // into it.
                if (plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(userGroup)) == null)
                {
                    PlcWatchAndForceTableUserGroup tableGroup =
                        plcWatchAndForceTableGroup.Groups.Create(Path.GetFileName(userGroup));
                    CreateWatchTableGroupsAndImportFiles(tableGroup, userGroup);
                }
                else
                {
                    CreateWatchTableGroupsAndImportFiles(
                        plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(userGroup)), userGroup);
                }
            }
        }
        #endregion
    }
}
