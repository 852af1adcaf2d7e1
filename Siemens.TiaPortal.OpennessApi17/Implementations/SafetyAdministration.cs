/*
 * Wraps the safety administration of one PLC device item and moves its settings and runtime groups
 * to and from SafetyAdministrationConfiguration.xml. Export reads the engineering settings into a
 * serialization model, maps the block-number management mode to the contract enum, and writes the
 * XML. Import reads that model back and applies the settings. It then deletes every runtime group
 * and recreates those whose main safety block and instance DB can be found in the PLC software.
 * Values that are not plain properties go through GetAttribute and SetAttribute and are nullable
 * in the model: an absent attribute is exported as null and skipped on import.
 */
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DLog = log4net.ILog;
using DLogManager = log4net.LogManager;
using SerializationModel = Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using EngineeringSafety = Siemens.Engineering.Safety;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// This class encloses all functionality regarding the management of safety administration properties.
    /// Additionally it implements the interface <see cref="ISafetyAdministration"/>
    /// which make it available via DCOM communication.
    /// </summary>
    public sealed class SafetyAdministration : MarshalByRefObject, ISafetyAdministration
    {
        #region private consts
        #endregion
        #region private members
        /// <summary>
        /// Base name of the configuration file. Export and import both append .xml, so they only
        /// meet when given the same directory.
        /// </summary>
        const string _safetyAdministrationConfigurationFileName = "SafetyAdministrationConfiguration";
        /// <summary>
        /// Engineering object that every read and write goes to; set once in the constructor.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly EngineeringSafety.SafetyAdministration _safetyAdministration;
        /// <summary>
        /// Device item searched for the PLC software when import resolves block names.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plc;
        private DLog _log = DLogManager.GetLogger(typeof(SafetyAdministration));
        #endregion

        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SafetyAdministration"/> class.
        /// </summary>
        /// <param name="safetyAdministration"></param>
        /// <param name="plc"></param>
        /// <exception cref="ArgumentNullException"></exception>
        internal SafetyAdministration(EngineeringSafety.SafetyAdministration safetyAdministration, DeviceItem plc)
        {
            // Both arguments are required; a null in either one throws before any field is used.
            _safetyAdministration = safetyAdministration ?? throw new ArgumentNullException(nameof(safetyAdministration));
            _plc = plc ?? throw new ArgumentNullException(nameof(plc));
        }
        #endregion

        /// <summary>
        /// Returns if the user is logged on to the safety offline program.
        /// </summary>
        /// <returns></returns>
        public bool IsLoggedOnToSafetyOfflineProgram()
        {
            // The initial false is never returned: the property read either succeeds or the catch
            // rethrows.
            bool res = false;
            try
            {
                res = _safetyAdministration.IsLoggedOnToSafetyOfflineProgram;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
            return res;
        }

        /// <summary>
        /// Returns if the safety offline password is set.
        /// </summary>
        /// <returns></returns>
        public bool IsSafetyOfflineProgramPasswordSet()
        {
            bool res = false;
            try
            {
                res = _safetyAdministration.IsSafetyOfflineProgramPasswordSet;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
            return res;
        }

        /// <summary>
        /// Returns the offline serial number for the safety program.
        /// </summary>
        /// <returns></returns>
        public string GetOfflineSerialNumber()
        {
            try
            {
                // The value is read by raw attribute name. A value that is not a string yields
                // null through the as cast instead of throwing. Unlike the GetAttribute helper
                // below, no attribute lookup is done first.
                return _safetyAdministration.GetAttribute("OfflineSerialNumber") as string;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// some attributes are not available as properties and must be retrieved as raw attributes
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public object GetAttribute(IEngineeringObject obj, string name)
        {
            // The attribute list is searched by exact, case-sensitive name. If nothing matches,
            // null is returned without calling GetAttribute, so export can store null for settings
            // this object does not offer. A null obj throws NullReferenceException here.
            if (obj.GetAttributeInfos().FirstOrDefault(x => x.Name == name) != null)
            {
                return obj.GetAttribute(name);
            }
            return null;
        }

        /// <summary>
        /// Writes the current safety settings and all runtime groups to one XML file in
        /// targetDirectoryPath. The path is built before the try block, so an exception there is
        /// not wrapped.
        /// </summary>
        public void ExportConfig(string targetDirectoryPath)
        {
            string fullPath = BasicHelper.BuildPath(targetDirectoryPath, null, _safetyAdministrationConfigurationFileName, "xml");
            try
            {
                // The target folder is created and any previous file removed before any value is
                // read.
                System.IO.Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));

                if (System.IO.File.Exists(fullPath))
                {
                    System.IO.File.Delete(fullPath);
                }
                SerializationModel.SafetyAdministrationConfiguration saConf = new SerializationModel.SafetyAdministrationConfiguration();

                // Only whether a password is set is exported, and import does not write this flag
                // back.
                saConf.IsSafetyOfflineProgramPasswordSet = _safetyAdministration.IsSafetyOfflineProgramPasswordSet;

                // Goes through GetOfflineSerialNumber, so a non-string attribute ends up as null.
                saConf.OfflineSerialNumber = GetOfflineSerialNumber();

                saConf.Settings.ActivationOfFChangeHistory = _safetyAdministration.Settings.ActivationOfFChangeHistory;

                saConf.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = _safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;

                // Unboxing the helper result gives null for an absent attribute. A stored value of
                // a type other than bool would throw InvalidCastException, which the catch filter
                // does not wrap.
                saConf.Settings.EnableConsistentUploadFromFCpu = (bool?)GetAttribute(_safetyAdministration.Settings, nameof(saConf.Settings.EnableConsistentUploadFromFCpu));

                saConf.Settings.SafetyModeCanBeDisabled = _safetyAdministration.Settings.SafetyModeCanBeDisabled;

                // Only the numeric Value of the version object is kept; import looks the version
                // up again by this value.
                saConf.Settings.SafetySystemVersionValue = _safetyAdministration.Settings.SafetySystemVersion.Value;

                saConf.Settings.EnableFCommunicationIdTag = (bool?)GetAttribute(_safetyAdministration.Settings, nameof(saConf.Settings.EnableFCommunicationIdTag));

                // Manually maps to FixedRange and System to FSystemManaged, and import applies the
                // reverse mapping. Any other mode throws ArgumentOutOfRangeException, which passes
                // the catch filter unwrapped. No new file is written, and the old one has already
                // been deleted.
                switch (_safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode)
                {
                    case Siemens.Engineering.Safety.BlockNumbersManagementMode.Manually:
                        {
                            saConf.Settings.AssignmentOfBlockNumbers.ManagementMode = BlockNumbersManagementMode.FixedRange;
                        }
                        break;
                    case Siemens.Engineering.Safety.BlockNumbersManagementMode.System:
                        {
                            saConf.Settings.AssignmentOfBlockNumbers.ManagementMode = BlockNumbersManagementMode.FSystemManaged;
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(saConf.Settings.AssignmentOfBlockNumbers.ManagementMode),
                            _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                }

                // Lower and upper bounds are copied whatever the mode, so they are exported even
                // under system management. Import applies them only in manual mode.
                saConf.Settings.AssignmentOfBlockNumbers.FromDB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB;

                saConf.Settings.AssignmentOfBlockNumbers.FromFB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB;

                saConf.Settings.AssignmentOfBlockNumbers.FromFC = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC;

                saConf.Settings.AssignmentOfBlockNumbers.ToDB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB;

                saConf.Settings.AssignmentOfBlockNumbers.ToFB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB;

                saConf.Settings.AssignmentOfBlockNumbers.ToFC = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC;


                // One model entry is made per runtime group, in the composition's order. FOB cycle
                // time, number, phase shift and priority are raw attributes and stay null where
                // the group lacks them.
                foreach (var item in _safetyAdministration.RuntimeGroups)
                {
                    SerializationModel.RuntimeGroup runtimeGroup = new SerializationModel.RuntimeGroup
                    {
                        Name = item.Name,

                        FOBCycleTime = (int?)GetAttribute(item, nameof(runtimeGroup.FOBCycleTime)),

                        FOBEventClass = item.FOBEventClass,

                        FOBName = item.FOBName,

                        FOBNumber = (int?)GetAttribute(item, nameof(runtimeGroup.FOBNumber)),

                        FOBPhaseShift = (int?)GetAttribute(item, nameof(runtimeGroup.FOBPhaseShift)),

                        FOBPriority = (int?)GetAttribute(item, nameof(runtimeGroup.FOBPriority)),

                        InfoDbName = item.InfoDbName,

                        MainSafetyBlockIDbName = item.MainSafetyBlockIDbName,

                        MainSafetyBlockName = item.MainSafetyBlockName,

                        MaximumCycleTime = item.MaximumCycleTime,

                        PostProcessingName = item.PostProcessingName,

                        PreProcessingName = item.PreProcessingName,

                        WarnCycleTime = item.WarnCycleTime
                    };

                    saConf.RuntimeGroups.Add(runtimeGroup);
                }
                // Serialization runs only after all values are read, so an exception earlier
                // leaves no file at fullPath.
                BasicHelper.WriteXml(fullPath, saConf);
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// Applies the configuration file found directly in importRootDirectory. The search pattern
        /// has no wildcard and subfolders are not searched, so at most one file is processed. With
        /// none, nothing changes.
        /// </summary>
        public void ImportConfig(string importRootDirectory)
        {
            try
            {
                string[] safetyFileArray = System.IO.Directory.GetFiles(importRootDirectory, _safetyAdministrationConfigurationFileName + ".xml");
                foreach (string filePath in safetyFileArray)
                {
                    BasicHelper.GetNamespaces(filePath);
                    // Deserialized into the same model that ExportConfig writes.
                    SerializationModel.SafetyAdministrationConfiguration saConf = BasicHelper.ReadXml<SerializationModel.SafetyAdministrationConfiguration>(filePath);

                    _safetyAdministration.Settings.ActivationOfFChangeHistory = saConf.Settings.ActivationOfFChangeHistory;

                    _safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = saConf.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;

                    // Nullable settings are written only when the file holds a value. A null
                    // exported for an absent attribute therefore leaves the current setting
                    // untouched.
                    if (saConf.Settings.EnableConsistentUploadFromFCpu.HasValue)
                    {
                        _safetyAdministration.Settings.SetAttribute(nameof(saConf.Settings.EnableConsistentUploadFromFCpu), saConf.Settings.EnableConsistentUploadFromFCpu);
                    }

                    if (saConf.Settings.EnableFCommunicationIdTag.HasValue)
                    {
                        _safetyAdministration.Settings.SetAttribute(nameof(saConf.Settings.EnableFCommunicationIdTag), saConf.Settings.EnableFCommunicationIdTag);
                    }

                    _safetyAdministration.Settings.SafetyModeCanBeDisabled = saConf.Settings.SafetyModeCanBeDisabled;

                    // The version is matched by numeric Value among the versions applicable to
                    // this device. With no match, the current version is kept and no warning is
                    // logged.
                    var availableVersions = _safetyAdministration.Settings.GetApplicableSafetySystemVersions();
                    EngineeringSafety.SafetySystemVersion safetySystemVersion = availableVersions.FirstOrDefault(x => x.Value == saConf.Settings.SafetySystemVersionValue);

                    if (safetySystemVersion != null) 
                    {
                        _safetyAdministration.Settings.SetAttribute("SafetySystemVersion", safetySystemVersion);
                    }

                    // A mode outside the two known values throws unwrapped, and the settings
                    // already written above stay applied.
                    switch (saConf.Settings.AssignmentOfBlockNumbers.ManagementMode)
                    {
                        case BlockNumbersManagementMode.FixedRange:
                            {
                                _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = Siemens.Engineering.Safety.BlockNumbersManagementMode.Manually;
                                break;
                            }
                        case BlockNumbersManagementMode.FSystemManaged:
                            {
                                _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = Siemens.Engineering.Safety.BlockNumbersManagementMode.System;
                                break;
                            }
                        default:
                            {
                                throw new ArgumentOutOfRangeException(nameof(saConf.Settings.AssignmentOfBlockNumbers.ManagementMode),
                                saConf.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                            }
                    }

                    // Bounds from the file are applied only in manual mode.
                    if (_safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode == Siemens.Engineering.Safety.BlockNumbersManagementMode.Manually)
                    {

                        // The upper bounds are first set to these fixed values, then the imported
                        // lower bounds are written, and only then the imported upper bounds. Each
                        // From value is therefore written while its To value is at the fixed value
                        // rather than the previous one.
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = 59999;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = 65535;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = 65535;

                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB = saConf.Settings.AssignmentOfBlockNumbers.FromDB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB = saConf.Settings.AssignmentOfBlockNumbers.FromFB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC = saConf.Settings.AssignmentOfBlockNumbers.FromFC;

                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = saConf.Settings.AssignmentOfBlockNumbers.ToDB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = saConf.Settings.AssignmentOfBlockNumbers.ToFB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = saConf.Settings.AssignmentOfBlockNumbers.ToFC;
                    }

                    // Every existing runtime group is deleted before the imported ones are
                    // created, so a group whose blocks cannot be found is lost rather than kept.
                    // The groups are listed first, as deleting changes the composition.
                    foreach (Siemens.Engineering.Safety.RuntimeGroup item in _safetyAdministration.RuntimeGroups.ToList())
                    {
                        item.Delete();
                    }

                    foreach (SerializationModel.RuntimeGroup runtimeGroup in saConf.RuntimeGroups)
                    {
                        // Both blocks are looked up by name with GetProgramblockByName, which
                        // walks the block groups again for every runtime group.
                        PlcBlock mainSafetyBlock = GetProgramblockByName(runtimeGroup.MainSafetyBlockName);
                        PlcBlock safetyIDB = GetProgramblockByName(runtimeGroup.MainSafetyBlockIDbName);

                        // When either block is missing, only a warning is logged and import
                        // continues with the next group.
                        if (safetyIDB != null && mainSafetyBlock != null)
                        {
                            Siemens.Engineering.Safety.RuntimeGroup newRuntimeGroup = _safetyAdministration.RuntimeGroups.Create(runtimeGroup.Name, mainSafetyBlock, safetyIDB);

                            newRuntimeGroup.MaximumCycleTime = runtimeGroup.MaximumCycleTime;

                            // The info DB name is written only when it differs from the value the
                            // new group has after Create.
                            if (newRuntimeGroup.InfoDbName != runtimeGroup.InfoDbName)
                            {
                                newRuntimeGroup.InfoDbName = runtimeGroup.InfoDbName;
                            }

                            newRuntimeGroup.WarnCycleTime = runtimeGroup.WarnCycleTime;

                            // Raw attributes are set only when present in the file, matching the
                            // null that export stores for absent attributes.
                            if (runtimeGroup.FOBCycleTime.HasValue)
                            {
                                newRuntimeGroup.SetAttribute(nameof(runtimeGroup.FOBCycleTime), runtimeGroup.FOBCycleTime);
                            }

                            if (runtimeGroup.FOBNumber.HasValue)
                            {
                                newRuntimeGroup.SetAttribute(nameof(runtimeGroup.FOBNumber), runtimeGroup.FOBNumber);
                            }

                            if (runtimeGroup.FOBPhaseShift.HasValue)
                            {
                                newRuntimeGroup.SetAttribute(nameof(runtimeGroup.FOBPhaseShift), runtimeGroup.FOBPhaseShift);
                            }

                            if (runtimeGroup.FOBPriority.HasValue)
                            {
                                newRuntimeGroup.SetAttribute(nameof(runtimeGroup.FOBPriority), runtimeGroup.FOBPriority);
                            }

                            // Null pre- and post-processing names leave the values the group got
                            // from Create.
                            if (runtimeGroup.PostProcessingName != null)
                            {
                                newRuntimeGroup.PostProcessingName = runtimeGroup.PostProcessingName;
                            }

                            if (runtimeGroup.PreProcessingName != null)
                            {
                                newRuntimeGroup.PreProcessingName = runtimeGroup.PreProcessingName;
                            }
                        }
                        else
                        {
                            _log.Warn("  function or data block could not be found");
                        }

                    }
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// Finds a PLC block by name in the software of _plc. It returns null when the device has
        /// no PlcSoftware or no block matches. All block compositions to search are first collected
        /// by a depth-first walk of the user groups, then searched in that order. With duplicate
        /// names, the first block collected wins.
        /// </summary>
        private PlcBlock GetProgramblockByName(string name)
        {
            PlcSoftware software = null;
            Siemens.Engineering.HW.Features.SoftwareContainer softwareContainer = _plc.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>();

            // Only PlcSoftware carries block groups; other software or none makes the method
            // return null.
            if (softwareContainer != null && softwareContainer.Software != null && softwareContainer.Software is PlcSoftware)
            {
                software = softwareContainer.Software as PlcSoftware;
            }

            if (software != null)
            {
                List<PlcBlockComposition> blockCompositions = new List<PlcBlockComposition>(16);
                Stack<PlcBlockUserGroup> stack = new Stack<PlcBlockUserGroup>(16);

                // The folder list from the helper decides where the search starts: an empty list
                // means the whole program, otherwise the group at that path.
                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(null);

                // Lege als erstes die UserGroup der BlockGroup des PLCsoftware auf den Stack

                if (folderStructure.Count <= 0)
                {
                    // Root blocks are collected first, then each top-level group is pushed. The
                    // stack is last-in first-out, so with top-level groups A and B, B and its
                    // subgroups are collected before A.
                    blockCompositions.Add(software.BlockGroup.Blocks);

                    foreach (var userGroup in software.BlockGroup.Groups)
                    {
                        stack.Push(userGroup);
                    }
                }
                else
                {
                    int counter = 0;
                    // Each listed name selects a subgroup of the previous one; folders X, Y find
                    // group X, then Y inside X. The walk stops as soon as a level is not found.
                    // Root blocks are not searched in this branch.
                    PlcBlockUserGroup foundGroup = software.BlockGroup.Groups.Find(folderStructure[counter++]);
                    while (foundGroup != null && counter < folderStructure.Count)
                    {
                        foundGroup = foundGroup.Groups.Find(folderStructure[counter++]);
                    }
                    stack.Push(foundGroup);
                }

                // Each popped group adds its own blocks and pushes its subgroups, so every group
                // below the start is visited once.
                while (stack.Count > 0)
                {
                    PlcBlockUserGroup userGroup = stack.Pop();
                    blockCompositions.Add(userGroup.Blocks);

                    foreach (var item in userGroup.Groups)
                    {
                        stack.Push(item);
                    }
                }

                foreach (PlcBlockComposition composition in blockCompositions)
                {
                    // Find returns null on a miss, and the first hit ends the search.
                    PlcBlock block = composition.Find(name);
                    if (block != null)
                    {
                        return block;
                    }
                }
            }

            return null;
        }
    }
}
