/*
 * Wraps one CPU device item of a TIA Portal project behind the IPlc contract, so callers can query
 * and drive the PLC through the Openness API. Every member starts from the CPU item given to the
 * constructor. Online and download calls use that item's OnlineProvider and DownloadProvider
 * services, and software queries reach its PlcSoftware through CheckPlcSoftware. The getters for
 * tag tables, blocks, data types, watch and force tables and external sources walk a group tree
 * with an explicit stack and wrap each Openness object found in this library's own type. Several
 * calls turn EngineeringException and NonRecoverableException into OpennessAccessException, while
 * the compile and module-description calls log failures and return false.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Online;
using Siemens.TiaPortal.OpennessApi16.Internal;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Keeps no state besides the CPU item and a logger, so every call reads the project as it is
    /// at that moment.
    /// </summary>
    public sealed class Plc : BaseScripting, IPlc
    {
        /// <summary>
        /// The device item through which every method reaches the project; the constructor
        /// guarantees it is non-null and classified as a CPU.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Engineering.HW.DeviceItem _plcHardware;
        /// <summary>
        /// One logger shared by all Plc instances, because log4net returns the same logger for the
        /// same type.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Plc));
        /// <summary>
        /// Internal, so instances are only created inside this assembly. A null item throws
        /// ArgumentNullException, and any item whose Classification is not CPU throws
        /// ArgumentOutOfRangeException, so no other method has to check the item again.
        /// </summary>
        internal Plc(Engineering.HW.DeviceItem plcHardware)
            : base(plcHardware)
        {
            _plcHardware = plcHardware ?? throw new ArgumentNullException(nameof(plcHardware));
            if (plcHardware.Classification != Engineering.HW.DeviceItemClassifications.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(plcHardware));
            }
        }

        /// <summary>
        /// Overrides the MarshalByRefObject lease hook. Returning null gives the object an
        /// unlimited lifetime, so a remoting proxy held across an AppDomain boundary is not
        /// disconnected after sitting idle.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected override void InnerDelete()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string GetName()
        {
            // Only the two Openness exception types are turned into OpennessAccessException with
            // the trimmed message; any other exception passes through unchanged. The message
            // passed on is null when the original has none.
            try
            {
                return _plcHardware.Name;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }
	
	/// <summary>
        /// Open editor.
        /// </summary>
        public void OpenDeviceEditor()
        {
            try
            {
                // Climbs the Parent chain from the CPU item until it reaches the owning Device,
                // for example CPU item, then rack item, then Device. ShowInEditor is called on the
                // Device and not on the CPU item itself.
                IEngineeringObject deviceItem = _plcHardware;
                while (!(deviceItem is global::Siemens.Engineering.HW.Device)) {
                    deviceItem = ((IEngineeringInstance)deviceItem).Parent;
                }
                (deviceItem as global::Siemens.Engineering.HW.Device).ShowInEditor(global::Siemens.Engineering.HW.View.NetworkView);
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Gets the state of the online.
        /// </summary>
        /// <returns></returns>
        public string GetOnlineState()
        {
            try
            {
                // Returns null when the item offers no OnlineProvider service; otherwise returns
                // the name of the OnlineState enum value, such as "Online" or "Offline".
                return _plcHardware.GetService<OnlineProvider>()?.State.ToString();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Go offline.
        /// </summary>
        public void GoOffline()
        {
            try
            {
                // Does nothing when there is no OnlineProvider service, so calling it on a PLC
                // that is already offline or has no online support does not throw.
                _plcHardware.GetService<OnlineProvider>()?.GoOffline();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Go online (simulation, connected).
        /// </summary>
        public string GoOnline(string mode, string pcInterface, string ipAddress)
        {
            try
            {
                var onlineProvider = _plcHardware.GetService<OnlineProvider>();
                var configuration = onlineProvider.Configuration;
                // The connection target is only set when none is configured yet. If the provider
                // is already configured, mode, pcInterface and ipAddress are ignored and the
                // existing target is used.
                if (!configuration.IsConfigured)
                {
                    // Resolves the chain mode, then PC interface (looked up by name with 1 as the
                    // second Find argument), then address, within the provider's configuration.
                    var cfgPcInterface = configuration.Modes.Find(mode)
                        .PcInterfaces.Find(pcInterface, 1);
                    var cfgAddress = cfgPcInterface.Addresses.Find(ipAddress);
                    // Reuses an address entry that already exists for this interface and creates
                    // one only when Find gives null, so repeated calls do not add duplicate
                    // addresses.
                    if (cfgAddress == null)
                    {
                        cfgAddress = cfgPcInterface.Addresses.Create(ipAddress);
                    }

                    // Applying the address makes IsConfigured true, so later GoOnline calls skip
                    // this whole block.
                    configuration.ApplyConfiguration(cfgAddress);
                }

                // The returned string is the OnlineState reached after the connection attempt, not
                // a fixed success value.
                var onlineState = onlineProvider.GoOnline();
                return onlineState.ToString();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Downloads the local project to the physical PLC.
        /// </summary>
        /// <param name="mode">e.g., PN/IE</param>
        /// <param name="pcInterface">e.g., Intel(R) Ethernet...</param>
        /// <param name="ipAddress">IP address</param>
        public string Download(string mode, string pcInterface, string ipAddress)
        {
            try
            {
                // Unlike GoOnline, the target mode, interface and address are resolved on every
                // call, because DownloadProvider takes the address as an argument instead of
                // keeping an applied configuration.
                var downloadProvider = _plcHardware.GetService<DownloadProvider>();
                var cfgPcInterface = downloadProvider.Configuration.Modes.Find(mode)
                    .PcInterfaces.Find(pcInterface, 1);
                // Same find-or-create rule as in GoOnline: an existing address entry is reused,
                // otherwise one is created for the given IP.
                var cfgAddress = cfgPcInterface.Addresses.Find(ipAddress);
                if (cfgAddress == null)
                {
                    cfgAddress = cfgPcInterface.Addresses.Create(ipAddress);
                }

                // The modules are stopped before and started after the download; both hardware
                // and software are sent in one call.
                var result = downloadProvider.Download(cfgAddress,
                    pre => { if (pre is StopModules stop) stop.CurrentSelection = StopModulesSelections.StopAll; },
                    post => { if (post is StartModules start) start.CurrentSelection = StartModulesSelections.StartModule; },
                    DownloadOptions.Hardware | DownloadOptions.Software);
                // The result object is returned through its ToString form, so callers get text,
                // not a structured download result.
                return result.ToString();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Download is the only Openness wrapper here that also logs the error before
                // rethrowing it as OpennessAccessException.
                _log.Error(e.Message?.Trim() ?? "");
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        public string DownloadToMemoryCard(string downloadDirectoryPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Compares the local project with the online project.
        /// </summary>
        /// <returns>
        /// true if difference occurred.
        /// </returns>
        public bool CompareToOnline()
        {
            try
            {
                // The comparison only runs when the provider reports Online. Any other state skips
                // straight to the final return false, so false can mean either "no differences" or
                // "not connected".
                var onlineState = _plcHardware.GetService<OnlineProvider>().State;

                if (onlineState == OnlineState.Online)
                {
                    var plcSoftware = CheckPlcSoftware(_plcHardware);
                    if (plcSoftware != null)
                    {
                        // The compare result is passed to a new CompareHelper, which turns it into
                        // text lines that are each logged at Info level. The same helper instance
                        // then answers IsContentDifferent, so both calls must use this one object.
                        CompareResult compRes = plcSoftware.CompareToOnline();
                        var cHelper = new CompareHelper();
                        var messageList = cHelper.GetCompareMessages(compRes);
                        foreach (var message in messageList)
                        {
                            _log.Info(message ?? "");
                        }

                        return cHelper.IsContentDifferent();
                    }
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            // No online connection to the PLC
            return false;
        }

        /// <summary>
        /// Returns the device item's software as PlcSoftware, or null when the item has no
        /// SoftwareContainer, the container holds no software, or the software is another kind.
        /// Every software getter checks for this null and returns an empty list instead of
        /// throwing.
        /// </summary>
        private PlcSoftware CheckPlcSoftware(Engineering.HW.DeviceItem plcItem)
        {
            var softwareContainer = plcItem.GetService<SoftwareContainer>();
            if (softwareContainer != null && softwareContainer.Software != null && softwareContainer.Software is PlcSoftware)
            {
                return softwareContainer.Software as PlcSoftware;
            }
            return null;
        }

        #region PlcTagTable
        /// <summary>
        /// Gets all PLC tables recursively.
        /// </summary>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var tables = new List<PlcTagTable>();
            if (plcSoftware != null)
            {
                // Collects whole tag table compositions first and expands them into wrappers at
                // the end, so the tree walk and the wrapping stay separate.
                var tagTableList = new List<PlcTagTableComposition>(16);
                var folderStack = new Stack<PlcTagTableUserGroup>(16);
                // GetFolderStructure splits the optional path into folder names. An empty result
                // selects the whole tree, meaning the root tag tables plus every user group at any
                // depth.
                var folders = BasicHelper.GetFolderStructure(folderPath);
                if (folders.Count <= 0)
                {
                    tagTableList.Add(plcSoftware.TagTableGroup.TagTables);
                    foreach (PlcTagTableUserGroup group in plcSoftware.TagTableGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    // Descends one folder name per step. For folders A and B, A is found among the
                    // root groups and i becomes 1; the loop then finds B inside A and i becomes 2,
                    // which ends the loop. If any name is not found, subFolder is null and the
                    // method returns an empty list.
                    int i = 0;
                    var folderName = folders[i++];
                    PlcTagTableUserGroup subFolder = plcSoftware.TagTableGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    // When a path is given, only the tables inside the named folder and its
                    // subfolders are collected; tables at the root of the tag table group are left
                    // out.
                    if (subFolder != null)
                    {
                        folderStack.Push(subFolder);
                    }
                }
                // Depth-first walk with an explicit stack. Children are pushed in order, so the
                // last sibling is popped first: groups G1 and G2 are visited as G2, G2's children,
                // then G1.
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    tagTableList.Add(folder.TagTables);
                    foreach (PlcTagTableUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }

                // Each table becomes a new PlcTagTable wrapper, so the list reflects the project
                // as it was during this call.
                foreach (PlcTagTableComposition tagTables in tagTableList)
                {
                    foreach (Engineering.SW.Tags.PlcTagTable tagTable in tagTables)
                    {
                        tables.Add(new PlcTagTable(tagTable));
                    }
                }
            }
            return tables;
        }
        #endregion

        #region ProgramBlocks
        /// <summary>
        /// Gets the blocks.
        /// </summary>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var programBlocks = new List<ProgramBlock>();
            if (plcSoftware != null)
            {
                // Block compositions are gathered per folder and wrapped afterwards, in the same
                // two phases as the tag table getter.
                var blockList = new List<PlcBlockComposition>(16);
                var folderStack = new Stack<PlcBlockUserGroup>(16);
                var folders = BasicHelper.GetFolderStructure(folderPath);
                // With no path, the result starts with the blocks in the program block root,
                // followed by the blocks of each user group in stack order.
                if (folders.Count <= 0)
                {
                    blockList.Add(plcSoftware.BlockGroup.Blocks);
                    foreach (PlcBlockUserGroup group in plcSoftware.BlockGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    // Path resolution matches the tag tables: one folder name per level from the
                    // root, and an unknown name at any level gives an empty list.
                    int i = 0;
                    var folderName = folders[i++];
                    PlcBlockUserGroup subFolder = plcSoftware.BlockGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    if (subFolder != null)
                    {
                        folderStack.Push(subFolder);
                    }
                }
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    blockList.Add(folder.Blocks);
                    foreach (PlcBlockUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }

                // Each PlcBlock is wrapped as a ProgramBlock; the wrapper gets the Openness block
                // object itself.
                foreach (PlcBlockComposition blocks in blockList)
                {
                    foreach (PlcBlock block in blocks)
                    {
                        programBlocks.Add(new ProgramBlock(block));
                    }
                }
            }
            return programBlocks;
        }
        #endregion

        #region SystemBlocks
        /// <summary>
        /// Gets the blocks.
        /// </summary>
        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var systemBlocks = new List<SystemBlock>();
            if (plcSoftware != null)
            {
                var blockList = new List<PlcBlockComposition>(16);
                var folderStack = new Stack<PlcSystemBlockGroup>(16);
                // System blocks are only read when the block group has at least one system block
                // group, and only the first of those groups is used.
                if (plcSoftware.BlockGroup.SystemBlockGroups != null && plcSoftware.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    // No path parameter exists for system blocks, so null is passed to get the
                    // folder list.
                    var folders = BasicHelper.GetFolderStructure(null);
                    if (folders.Count <= 0)
                    {
                        // The walk starts from the subgroups of the first system block group, and
                        // their blocks are collected at any depth.
                        foreach (var group in plcSoftware.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            folderStack.Push(group);
                        }
                    }
                    else
                    {
                        int i = 0;
                        var folderName = folders[i++];
                        var subFolder = plcSoftware.BlockGroup.SystemBlockGroups[0].Groups.Find(folderName);
                        while (subFolder != null && i < folders.Count)
                        {
                            folderName = folders[i++];
                            subFolder = subFolder.Groups.Find(folderName);

                        }
                        folderStack.Push(subFolder);
                    }

                    // Same stack walk as the program blocks, but over PlcSystemBlockGroup nodes;
                    // each block is wrapped as a SystemBlock.
                    while (folderStack.Count > 0)
                    {
                        var folder = folderStack.Pop();
                        blockList.Add(folder.Blocks);
                        foreach (var group in folder.Groups)
                        {
                            folderStack.Push(group);
                        }
                    }

                    foreach (var blocks in blockList)
                    {
                        foreach (var block in blocks)
                        {
                            systemBlocks.Add(new SystemBlock(block));
                        }
                    }
                }
            }
            return systemBlocks;
        }
        #endregion

        #region UserDataTypes
        /// <summary>
        /// Gets all user data types.
        /// </summary>
        public IReadOnlyList<IUserDataType> GetUserDataTypes([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var dataTypes = new List<UserDataType>();
            if (plcSoftware != null)
            {
                // Uses the same folder resolution and stack walk as the other getters, applied to
                // the user type groups.
                var typeList = new List<PlcTypeComposition>(16);
                var folderStack = new Stack<PlcTypeUserGroup>(16);
                var folders = BasicHelper.GetFolderStructure(folderPath);
                if (folders.Count <= 0)
                {
                    typeList.Add(plcSoftware.TypeGroup.Types);
                    foreach (PlcTypeUserGroup group in plcSoftware.TypeGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    int i = 0;
                    var folderName = folders[i++];
                    PlcTypeUserGroup subFolder = plcSoftware.TypeGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    if (subFolder != null)
                    {
                        folderStack.Push(subFolder);
                    }
                }
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    typeList.Add(folder.Types);
                    foreach (PlcTypeUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                // System data types from the first system type group are added only when no folder
                // path is given, so a path-restricted query returns user types only. They are also
                // wrapped as UserDataType.
                if (plcSoftware.TypeGroup.SystemTypeGroups != null && plcSoftware.TypeGroup.SystemTypeGroups.Count > 0 && folders.Count <= 0)
                {
                    typeList.Add(plcSoftware.TypeGroup.SystemTypeGroups[0].Types);
                }

                foreach (PlcTypeComposition types in typeList)
                {
                    foreach (PlcType type in types)
                    {
                        dataTypes.Add(new UserDataType(type));
                    }
                }
            }
            return dataTypes;
        }
        #endregion

        #region WatchTables
        /// <summary>
        /// Gets all PLC watch tables.
        /// </summary>
        public IReadOnlyList<IWatchTable> GetPlcWatchTables([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var tables = new List<WatchTable>();
            if (plcSoftware != null)
            {
                // The stack is typed to PlcWatchAndForceTableGroup, so user groups from any level
                // can be pushed onto it together.
                var watchTableList = new List<PlcWatchTableComposition>(16);
                var folderStack = new Stack<PlcWatchAndForceTableGroup>(16);
                var folders = BasicHelper.GetFolderStructure(folderPath);
                if (folders.Count <= 0)
                {
                    // With no path, the watch tables in the root of the watch and force table
                    // group are collected along with those of every user group.
                    watchTableList.Add(plcSoftware.WatchAndForceTableGroup.WatchTables);
                    foreach (PlcWatchAndForceTableUserGroup group in plcSoftware.WatchAndForceTableGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    int i = 0;
                    var folderName = folders[i++];
                    // A path selects one user folder by the usual name-per-level descent; tables
                    // in that folder and all its subfolders are returned.
                    PlcWatchAndForceTableUserGroup subFolder = plcSoftware.WatchAndForceTableGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    if (subFolder != null)
                    {
                        folderStack.Push(subFolder);
                    }
                }
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    watchTableList.Add(folder.WatchTables);
                    foreach (PlcWatchAndForceTableUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }

                // Each PlcWatchTable becomes a WatchTable wrapper in the order the walk visited
                // them.
                foreach (PlcWatchTableComposition watchTables in watchTableList)
                {
                    foreach (PlcWatchTable watchTable in watchTables)
                    {
                        tables.Add(new WatchTable(watchTable));
                    }
                }
            }
            return tables;
        }
        #endregion

        #region ForceTables
        /// <summary>
        /// Gets all PLC force tables.
        /// </summary>
        public IReadOnlyList<IForceTable> GetPlcForceTables()
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var tables = new List<ForceTable>();
            if (plcSoftware != null)
            {
                // Force tables share the group tree with watch tables, so the walk follows the
                // same groups but reads ForceTables from each one.
                var forceTableList = new List<PlcForceTableComposition>(16);
                var folderStack = new Stack<PlcWatchAndForceTableGroup>(16);
                // There is no path parameter, and null is passed to get the folder list.
                var folders = BasicHelper.GetFolderStructure(null);
                if (folders.Count <= 0)
                {
                    // The root force tables and those of every user group below it are collected.
                    forceTableList.Add(plcSoftware.WatchAndForceTableGroup.ForceTables);
                    foreach (PlcWatchAndForceTableUserGroup group in plcSoftware.WatchAndForceTableGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    int i = 0;
                    var folderName = folders[i++];
                    PlcWatchAndForceTableUserGroup subFolder = plcSoftware.WatchAndForceTableGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    folderStack.Push(subFolder);
                }
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    forceTableList.Add(folder.ForceTables);
                    foreach (PlcWatchAndForceTableUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }

                foreach (PlcForceTableComposition forceTables in forceTableList)
                {
                    foreach (PlcForceTable forceTable in forceTables)
                    {
                        tables.Add(new ForceTable(forceTable));
                    }
                }
            }

            return tables;
        }
        #endregion

        #region ExternalSource
        /// <summary>
        /// Gets all external sources.
        /// </summary>
        public IReadOnlyList<IExternalSource> GetExternalSources([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var sources = new List<ExternalSource>();
            if (plcSoftware != null)
            {
                // External sources follow the same pattern: root sources when no path is given,
                // otherwise the named folder and its subfolders, expanded depth-first.
                var externalSourceList = new List<PlcExternalSourceComposition>(16);
                var folderStack = new Stack<PlcExternalSourceGroup>(16);
                var folders = BasicHelper.GetFolderStructure(folderPath);
                if (folders.Count <= 0)
                {
                    externalSourceList.Add(plcSoftware.ExternalSourceGroup.ExternalSources);
                    foreach (PlcExternalSourceUserGroup group in plcSoftware.ExternalSourceGroup.Groups)
                    {
                        folderStack.Push(group);
                    }
                }
                else
                {
                    int i = 0;
                    var folderName = folders[i++];
                    // An unknown folder name at any level leaves subFolder null, and the result is
                    // an empty list.
                    PlcExternalSourceUserGroup subFolder = plcSoftware.ExternalSourceGroup.Groups.Find(folderName);
                    while (subFolder != null && i < folders.Count)
                    {
                        folderName = folders[i++];
                        subFolder = subFolder.Groups.Find(folderName);

                    }
                    if (subFolder != null)
                    {
                        folderStack.Push(subFolder);
                    }
                }
                while (folderStack.Count > 0)
                {
                    var folder = folderStack.Pop();
                    externalSourceList.Add(folder.ExternalSources);
                    foreach (PlcExternalSourceUserGroup group in folder.Groups)
                    {
                        folderStack.Push(group);
                    }
                }

                // Each PlcExternalSource is wrapped as an ExternalSource.
                foreach (PlcExternalSourceComposition externalSources in externalSourceList)
                {
                    foreach (PlcExternalSource externalSource in externalSources)
                    {
                        sources.Add(new ExternalSource(externalSource));
                    }
                }
            }
            return sources;
        }
        #endregion

        #region Technology Object
        /// <summary>
        /// Gets all technology objects.
        /// </summary>
        public IReadOnlyList<ITechnologyObject> GetTechnologyObjects([Optional]string folderPath)
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var technologyObjectWrappers = new List<TechnologyObject>();
            if (plcSoftware != null)
            {
                // Only the technological objects directly in the group are taken; no user groups
                // are walked here.
                var technologyObjectList = new List<TechnologicalInstanceDBComposition>(16);
                technologyObjectList.Add(plcSoftware.TechnologicalObjectGroup.TechnologicalObjects);
                foreach (var technologyObjects in technologyObjectList)
                {
                    foreach (var technologyObject in technologyObjects)
                    {
                        technologyObjectWrappers.Add(new TechnologyObject(technologyObject));
                    }
                }
            }
            return technologyObjectWrappers;
        }
        #endregion

        #region Software Units
        /// <summary>
        /// Gets all software units.
        /// </summary>
        public IReadOnlyList<ISoftwareUnit> GetSoftwareUnits()
        {
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var softwareUnits = new List<SoftwareUnit>();
            if (plcSoftware != null)
            {
                // Software units come from the PlcUnitProvider service on the PLC software, not
                // from the software object itself. Without that service the list is empty.
                var unitProvider = plcSoftware.GetService<PlcUnitProvider>();
                if (unitProvider != null)
                {
                    var unitList = new List<PlcUnitComposition>(16);
                    // Only the units directly in the unit group are wrapped.
                    unitList.Add(unitProvider.UnitGroup.Units);
                    foreach (var units in unitList)
                    {
                        foreach (var unit in units)
                        {
                            softwareUnits.Add(new SoftwareUnit(unit));
                        }
                    }
                }
            }
            return softwareUnits;
        }
        #endregion

        #region Safety Administration
        /// <summary>
        /// Gets the safety administration.
        /// </summary>
        public ISafetyAdministration GetSafetyAdministration()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }
        #endregion

        #region Module description
        public bool UpdateModuleDescription()
        {
            // Logs the start with the device name so that success and failure lines can be matched
            // to it.
            _log.Info("Start updating ModuleDescription: " + _plcHardware.Name);

            try
            {
                // The safety login is tried first. If it fails, the error is logged and the update
                // still goes ahead, so a failed login does not stop this method by itself.
                BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
            }
            catch (Exception e)
            {
                _log.Error("ERROR: Login to safety failed: " + e.ToString());
            }

            var descriptionUpdater = _plcHardware.GetService<ModuleDescriptionUpdater>();
            // Returns false without trying when the item has no ModuleDescriptionUpdater or the
            // updater reports it cannot update.
            if (descriptionUpdater != null && descriptionUpdater.CanUpdate)
            {
                try
                {
                    // The updater's own result is returned, and any exception is logged with the
                    // device name and turned into false, so this method never throws from the
                    // update step.
                    bool result = descriptionUpdater.UpdateModuleDescription();
                    _log.Info("Upgrade ModuleDescription successful: " + _plcHardware.Name);
                    return result;
                }
                catch (Exception e)
                {
                    _log.Error("ERROR: Upgrade Module Description failed: " + _plcHardware.Name);
                    _log.Error(e.ToString() ?? "");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Compile
        /// <summary>
        /// Compiles the hardware.
        /// </summary>
        public bool CompileHardware()
        {
            // Nothing follows this text in the same log entry; the compiler messages are logged as
            // separate lines below.
            _log.Info("Compile the hardware. Result: ");
            CompilerResult result = null;
            // Compiles the CPU device item through its ICompilable service. When the service is
            // missing, only a warning is logged and result stays null.
            ICompilable compilable = _plcHardware.GetService<ICompilable>();
            List<String> messageList = new List<string>();
            var helper = new CompilerHelper();
            try
            {
                if (compilable != null)
                {
                    result = compilable.Compile();
                }
                else
                {
                    _log.Warn("Warning: Device " + _plcHardware.Name + " has not compiler service available");
                }
            }
            catch (Exception e)
            {
                // Any exception during Compile, of any type, is logged with its full text and
                // gives false without reading messages.
                _log.Error("ERROR: Compile failed with the following message: " + e.ToString());
                return false;
            }
            if (result != null)
            {
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    // Messages are gathered by category in the order warnings, errors, successes.
                    // Distinct then removes repeated lines and keeps the first one, so the log
                    // shows warnings before errors.
                    var warnings = helper.GetCompilerMessages(result, "Warning");
                    var errors = helper.GetCompilerMessages(result, "Error");
                    var successes = helper.GetCompilerMessages(result, "Success");
                    messageList.AddRange(warnings);
                    messageList.AddRange(errors);
                    messageList.AddRange(successes);
                    messageList = messageList.Distinct().ToList();
                }
                // Logs each collected line at Info level, including errors; the pass or fail
                // verdict comes only from the return value.
                foreach (var message in messageList)
                {
                    _log.Info(message ?? "");
                }
            }
            // True when the compiler messages the helper read hold no error, as the exception path
            // above gives false.
            return !helper.IsCompileFailed();
        }

        /// <summary>
        /// Compiles the software.
        /// </summary>
        public bool CompileSoftware()
        {
            // Software compilation needs PlcSoftware; without it the method returns false right
            // away and logs nothing.
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            if (plcSoftware != null)
            {
                _log.Info("Compile the software of the " + _plcHardware.Name + ". Result:");
                List<String> messageList = new List<string>();
                var helper = new CompilerHelper();
                CompilerResult result = null;
                // Compiles the PLC software through its ICompilable service, not the device item,
                // so hardware configuration is not part of this step.
                ICompilable compilable = plcSoftware.GetService<ICompilable>();
                try
                {
                    if (compilable != null)
                    {
                        result = compilable.Compile();
                    }
                    else
                    {
                        _log.Warn("Warning: Device " + _plcHardware.Name + " has not compiler service available");
                    }
                }
                catch (Exception e)
                {
                    // As for hardware, any exception is logged and gives false.
                    _log.Error("ERROR: Compile PlcSoftware failed with the following message:" + e.ToString());
                    return false;
                }
                if (result != null)
                {
                    if (result.Messages != null && result.Messages.Count > 0)
                    {
                        // The same category order and de-duplication as in CompileHardware, so
                        // both logs look alike.
                        var warnings = helper.GetCompilerMessages(result, "Warning");
                        var errors = helper.GetCompilerMessages(result, "Error");
                        var successes = helper.GetCompilerMessages(result, "Success");
                        messageList.AddRange(warnings);
                        messageList.AddRange(errors);
                        messageList.AddRange(successes);
                        messageList = messageList.Distinct().ToList();
                    }
                    foreach (var message in messageList)
                    {
                        _log.Info(message ?? "");
                    }
                }
                // As for hardware, true means compiled without errors.
                return !helper.IsCompileFailed();
            }
            return false;
        }
        #endregion

        #region Upgrade

        public void UpgradeHardware(bool full)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        #endregion

        #region Import
        /// <summary>
        /// Imports the blocks.
        /// </summary>
        public void ImportBlocks(string importRootDirectory)
        {
        }

        /// <summary>
        /// Imports the PLC tags.
        /// </summary>
        public void ImportPlcTags(string importRootDirectory)
        {
        }

        /// <summary>
        /// Imports the data types.
        /// </summary>
        public void ImportDataTypes(string importRootDirectory)
        {
        }

        /// <summary>
        /// Imports the watch tables.
        /// </summary>
        public void ImportWatchTables(string importRootDirectory)
        {
        }

        /// <summary>
        /// Imports the software units.
        /// </summary>
        public void ImportSoftwareUnits(string importRootDirectory)
        {
        }

        /// <summary>
        /// Prepares the plc for generation of an output in the PES file format or as printed documentation.
        /// </summary>
        public bool SafetyPrint([Optional]string fullOutputPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Imports the technology objects.
        /// </summary>
        public void ImportTechnologyObjects(string importRootDirectory)
        {
            CheckPlcSoftware(_plcHardware);
        }
        #endregion
    }
}
