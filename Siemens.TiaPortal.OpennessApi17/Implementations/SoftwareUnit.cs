/*
 * Exposes one PLC software unit through the ISoftwareUnit contract: its name, compilation, and the
 * tag tables, program blocks, system blocks, user data types and external sources found anywhere
 * in its group trees. It also lists named value type files from disk and writes its configuration
 * and cross references as XML. Each tree lookup goes through All, which flattens a group and its
 * subgroups, and the results are wrapped in contract objects. Every member except
 * GetNamedValueTypes catches engineering exceptions, logs them and rethrows them as
 * OpennessAccessException; GetNamedValueTypes reads the file system with no such handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Wraps a software unit of a PLC: its contents, compiling, its configuration and cross references.
    /// </summary>
    public sealed class SoftwareUnit : BaseScripting, ISoftwareUnit
    {
        /// <summary>
        /// The wrapped unit. Every member reads from it or acts on it, and it is not replaced after
        /// construction.
        /// </summary>
        private readonly PlcUnit _plcUnit;

        private readonly ILog _log = LogManager.GetLogger(typeof(SoftwareUnit));

        internal SoftwareUnit(PlcUnit plcUnit) : base(plcUnit)
        {
            _plcUnit = plcUnit ?? throw new ArgumentNullException(nameof(plcUnit));
        }

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so its proxy does not
        /// expire while clients still hold it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// The items of a group and of all groups below it.
        /// </summary>
        private static IEnumerable<T> All<TGroup, T>(TGroup group, Func<TGroup, IEnumerable<T>> items, Func<TGroup, IEnumerable<TGroup>> groups)
        {
            // Depth first: a group's own items come first, then each subgroup's items in turn. For
            // example, group A holding a1, with subgroups B (b1) and C (c1), yields a1, b1, c1.
            // The sequence is lazy, so nothing is read until a caller enumerates it.
            return items(group).Concat(groups(group).SelectMany(g => All(g, items, groups)));
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetName"/>
        public string GetName()
        {
            try
            {
                return _plcUnit.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only EngineeringException and NonRecoverableException are translated here. The
                // message is trimmed (a null message stays null), logged and rethrown as
                // OpennessAccessException; any other exception passes through unchanged. The other
                // catch blocks follow the same pattern.
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.Compile"/>
        public void Compile()
        {
            try
            {
                // The header line ends with "Result:" because the compiler messages follow it as
                // separate log lines.
                _log.Info("Compile the software unit " + _plcUnit.Name + ". Result: ");
                // Compiling goes through the unit's ICompilable service. The result only becomes
                // log lines, so a normal return tells the caller nothing about errors or warnings.
                CompilerResult result = _plcUnit.GetService<ICompilable>().Compile();
                var compilerHelper = new CompilerHelper();
                foreach (string message in compilerHelper.GetCompilerMessages(result, "All"))
                {
                    _log.Info(message);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetPlcTagTables"/>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables()
        {
            try
            {
                // ToList inside the try forces the lazy walk done by All to run here. Engineering
                // exceptions raised while reading groups are therefore caught and translated,
                // instead of reaching the caller later during enumeration.
                return All<Engineering.SW.Tags.PlcTagTableGroup, Engineering.SW.Tags.PlcTagTable>(_plcUnit.TagTableGroup, g => g.TagTables, g => g.Groups)
                    .Select(t => new PlcTagTable(t)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetProgramBlocks"/>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks()
        {
            try
            {
                return All<PlcBlockGroup, PlcBlock>(_plcUnit.BlockGroup, g => g.Blocks, g => g.Groups)
                    .Select(b => new ProgramBlock(b)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetSystemBlocks"/>
        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            try
            {
                // Each top-level system block group is flattened separately together with its own
                // subgroups, and their blocks are joined in that order.
                return _plcUnit.BlockGroup.SystemBlockGroups
                    .SelectMany(s => All<PlcSystemBlockGroup, PlcBlock>(s, g => g.Blocks, g => g.Groups))
                    .Select(b => new SystemBlock(b)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetUserDataTypes"/>
        public IReadOnlyList<IUserDataType> GetUserDataTypes()
        {
            try
            {
                return All<Engineering.SW.Types.PlcTypeGroup, Engineering.SW.Types.PlcType>(_plcUnit.TypeGroup, g => g.Types, g => g.Groups)
                    .Select(t => new UserDataType(t)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetExternalSources"/>
        public IReadOnlyList<IExternalSource> GetExternalSources()
        {
            try
            {
                return All<Engineering.SW.ExternalSources.PlcExternalSourceGroup, Engineering.SW.ExternalSources.PlcExternalSource>(
                        _plcUnit.ExternalSourceGroup, g => g.ExternalSources, g => g.Groups)
                    .Select(s => new ExternalSource(s)).ToList();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.GetNamedValueTypes"/>
        /// <summary>
        /// The named value type files that ImportSoftwareUnits placed below the project folder in
        /// src, the CPU name, UNITS, the unit name and TYPES.
        /// </summary>
        public IReadOnlyList<INamedValueType> GetNamedValueTypes()
        {
            var project = BasicHelper.GetParentProject(_plcUnit);
            IEngineeringObject cpu = _plcUnit;
            // Climbs the Parent chain from the unit until it reaches a DeviceItem, whose name
            // becomes the CPU folder.
            while (cpu != null && !(cpu is DeviceItem))
            {
                cpu = cpu.Parent;
            }
            // For example, a CPU named PLC_1 and a unit named Unit1 give <project
            // directory>/src/PLC_1/UNITS/Unit1/TYPES.
            var folder = Path.Combine(project.Path.Directory.FullName, "src", ((DeviceItem)cpu).Name, "UNITS", _plcUnit.Name, "TYPES");
            // A missing folder gives an empty list. Otherwise each .nvt file in the folder and its
            // subfolders becomes one NamedValueType, ordered by full path.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.nvt", SearchOption.AllDirectories).OrderBy(f => f).Select(f => new NamedValueType(f)).ToList()
                : new List<NamedValueType>();
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.ExportConfiguration"/>
        /// <summary>
        /// Writes the unit's SoftwareUnitConfiguration.xml into a folder of its name, as
        /// Plc.ImportSoftwareUnits reads it.
        /// </summary>
        public void ExportConfiguration(string targetDirectoryPath)
        {
            try
            {
                var configuration = new SoftwareUnitConfiguration
                {
                    Name = _plcUnit.Name,
                    NamespacePreset = _plcUnit.GetAttribute("Namespace") as string,
                    Author = _plcUnit.Author,
                    Comment = _plcUnit.GetAttribute("Comment") as string,
                    Relations = _plcUnit.Relations.Select(r => new Relation
                    {
                        RelatedObject = r.RelatedObject,
                        RelationType = (OpennessContracts.Enums.UnitRelationType)r.RelationType
                    }).ToList()
                };
                // Because the unit name is passed as a folder part, several units exported to the
                // same target directory each keep their own SoftwareUnitConfiguration.xml.
                BasicHelper.WriteXml(BasicHelper.BuildPath(targetDirectoryPath, new[] { _plcUnit.Name }, "SoftwareUnitConfiguration", "xml"), configuration);
                _log.Info("Software unit configuration: " + _plcUnit.Name + " exported successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ISoftwareUnit.ExportCrossReferences"/>
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                // The contract filter is cast numerically to the engineering CrossReferenceFilter,
                // so both enums must match value for value. BasicHelper converts the service's
                // result into the serializable form that gets written.
                var crossReferences = BasicHelper.GetCrossReferences(_plcUnit.GetService<CrossReferenceService>()
                    .GetCrossReferences((Engineering.CrossReference.CrossReferenceFilter)filter));
                // No subfolder is passed here. The file is named after the unit with an _XRef
                // suffix, so two units exported to one directory give two files.
                BasicHelper.WriteXml(BasicHelper.BuildPath(targetDirectoryPath, null, _plcUnit.Name + "_XRef", "xml"), crossReferences);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(String.Empty, openEx);
                throw openEx;
            }
        }
    }
}
