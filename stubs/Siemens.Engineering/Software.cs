// Stand-in for the host's API (Siemens.Engineering.SW and its namespaces): the PLC software with its
// blocks, tags, types, tables, external sources, technology objects and software units.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.SW
{
    [Flags]
    public enum SWImportOptions { None = 0, IgnoreStructuralChanges = 1, IgnoreMissingReferencedObjects = 2, IgnoreUnitAttributes = 4 }

    /// <summary>The parts that a PLC software and each of its software units hold.</summary>
    public abstract class PlcSoftwareBase : Software
    {
        protected PlcSoftwareBase()
        {
            BlockGroup = new PlcBlockSystemGroup { Owner = this, Name = "Program blocks" };
            TagTableGroup = new PlcTagTableSystemGroup { Owner = this, Name = "PLC tags" };
            TypeGroup = new PlcTypeSystemGroup { Owner = this, Name = "PLC data types" };
            ExternalSourceGroup = new PlcExternalSourceSystemGroup { Owner = this, Name = "External source files" };
        }

        public PlcBlockSystemGroup BlockGroup { get; private set; }

        public PlcTagTableSystemGroup TagTableGroup { get; private set; }

        public PlcTypeSystemGroup TypeGroup { get; private set; }

        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; private set; }

        internal override IEnumerable<object> Services() => new object[] { new Compilation(this, false), new CrossReferenceService(this) };

        /// <summary>Checks that what an imported object names exists in the PLC software.</summary>
        internal static void CheckReferences(EngineeringObject item, EngineeringObject owner, SWImportOptions options)
        {
            var reference = item.Get<string>("InstanceOfName");
            var software = owner.Root<PlcSoftware>();
            if (!options.HasFlag(SWImportOptions.IgnoreMissingReferencedObjects) && !string.IsNullOrEmpty(reference)
                && software != null && software.Descendants().All(d => d.Name != reference))
                throw new EngineeringException($"The object '{reference}' used by '{item.Name}' does not exist.");
        }
    }

    public sealed class PlcSoftware : PlcSoftwareBase, IUpdateProjectScope
    {
        public PlcSoftware()
        {
            WatchAndForceTableGroup = new PlcWatchAndForceTableSystemGroup { Owner = this, Name = "Watch and force tables" };
            TechnologicalObjectGroup = new TechnologicalInstanceDBSystemGroup { Owner = this, Name = "Technology objects" };
            UnitGroup = new PlcUnitSystemGroup { Owner = this, Name = "Software units" };
        }

        public PlcWatchAndForceTableSystemGroup WatchAndForceTableGroup { get; private set; }

        public TechnologicalInstanceDBSystemGroup TechnologicalObjectGroup { get; private set; }

        internal PlcUnitSystemGroup UnitGroup { get; private set; }

        internal override IEnumerable<object> Services() => base.Services().Append(new PlcUnitProvider(UnitGroup));

        /// <summary>Compares the software with what was last downloaded to the CPU.</summary>
        public CompareResult CompareToOnline() =>
            new CompareResult(CompareResultElement.Compare(Name, Store.ToXml(this), Root<DeviceItem>()?.OnlineSoftware));
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public enum ProgrammingLanguage { Undef = 0, LAD = 1, FBD = 2, STL = 3, SCL = 4, GRAPH = 5, DB = 6, DB_ARRAY = 7, DB_STRUCT = 8 }

    /// <summary>A code or data block; its type and references are attributes, its text the Source.</summary>
    public sealed class PlcBlock : EngineeringObject, IGenerateSource
    {
        public PlcBlock()
        {
            Define("Number", 1);
            Define("BlockType", "FC");
            Define("ProgrammingLanguage", ProgrammingLanguage.LAD);
            Define("InstanceOfName", "");
            Define("Source", "");
            Define("LibraryTypeVersionGuid", "");
            Define("IsKnowHowProtected", false, true);
            Define("IsConsistent", false, true);
        }

        public ProgrammingLanguage ProgrammingLanguage => Get<ProgrammingLanguage>("ProgrammingLanguage");

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        public bool IsConsistent => Get<bool>("IsConsistent");

        internal override IEnumerable<object> Services() => LibraryTypeInstanceInfo.For(this).Append(new Compilation(this, false));
    }

    public sealed class PlcBlockComposition : Composition<PlcBlock>
    {
        internal PlcBlockComposition(EngineeringObject owner) : base(owner) { }

        public IList<PlcBlock> Import(FileInfo path, ImportOptions importOptions, SWImportOptions swImportOptions) =>
            ImportFile(path, importOptions, b => PlcSoftwareBase.CheckReferences(b, Owner, swImportOptions));
    }

    public abstract class PlcBlockGroup : EngineeringObject
    {
        protected PlcBlockGroup()
        {
            Blocks = new PlcBlockComposition(this);
            Groups = new PlcBlockUserGroupComposition(this);
        }

        public PlcBlockComposition Blocks { get; }

        public PlcBlockUserGroupComposition Groups { get; }
    }

    public sealed class PlcBlockSystemGroup : PlcBlockGroup
    {
        public PlcBlockSystemGroup() => SystemBlockGroups = new PlcSystemBlockGroupComposition(this);

        public PlcSystemBlockGroupComposition SystemBlockGroups { get; }
    }

    public sealed class PlcBlockUserGroup : PlcBlockGroup { }

    public sealed class PlcBlockUserGroupComposition : Composition<PlcBlockUserGroup>
    {
        internal PlcBlockUserGroupComposition(EngineeringObject owner) : base(owner) { }

        public PlcBlockUserGroup Create(string name) => CreateNamed<PlcBlockUserGroup>(name);
    }

    public sealed class PlcSystemBlockGroup : EngineeringObject
    {
        public PlcSystemBlockGroup()
        {
            Blocks = new PlcBlockComposition(this);
            Groups = new PlcSystemBlockGroupComposition(this);
        }

        public PlcBlockComposition Blocks { get; }

        public PlcSystemBlockGroupComposition Groups { get; }
    }

    public sealed class PlcSystemBlockGroupComposition : Composition<PlcSystemBlockGroup>
    {
        internal PlcSystemBlockGroupComposition(EngineeringObject owner) : base(owner) { }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public sealed class PlcType : EngineeringObject, IGenerateSource
    {
        public PlcType()
        {
            Define("Source", "");
            Define("InstanceOfName", "");
            Define("LibraryTypeVersionGuid", "");
            Define("IsKnowHowProtected", false, true);
            Define("IsConsistent", false, true);
        }

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        public bool IsConsistent => Get<bool>("IsConsistent");

        internal override IEnumerable<object> Services() => LibraryTypeInstanceInfo.For(this).Append(new Compilation(this, false));
    }

    public sealed class PlcTypeComposition : Composition<PlcType>
    {
        internal PlcTypeComposition(EngineeringObject owner) : base(owner) { }

        public IList<PlcType> Import(FileInfo path, ImportOptions importOptions, SWImportOptions swImportOptions) =>
            ImportFile(path, importOptions, t => PlcSoftwareBase.CheckReferences(t, Owner, swImportOptions));
    }

    public abstract class PlcTypeGroup : EngineeringObject
    {
        protected PlcTypeGroup()
        {
            Types = new PlcTypeComposition(this);
            Groups = new PlcTypeUserGroupComposition(this);
        }

        public PlcTypeComposition Types { get; }

        public PlcTypeUserGroupComposition Groups { get; }
    }

    public sealed class PlcTypeSystemGroup : PlcTypeGroup
    {
        public PlcTypeSystemGroup() => SystemTypeGroups = new PlcSystemTypeGroupComposition(this);

        public PlcSystemTypeGroupComposition SystemTypeGroups { get; }
    }

    public sealed class PlcTypeUserGroup : PlcTypeGroup { }

    public sealed class PlcTypeUserGroupComposition : Composition<PlcTypeUserGroup>
    {
        internal PlcTypeUserGroupComposition(EngineeringObject owner) : base(owner) { }

        public PlcTypeUserGroup Create(string name) => CreateNamed<PlcTypeUserGroup>(name);
    }

    public sealed class PlcSystemTypeGroup : EngineeringObject
    {
        public PlcSystemTypeGroup() => Types = new PlcTypeComposition(this);

        public PlcTypeComposition Types { get; }
    }

    public sealed class PlcSystemTypeGroupComposition : Composition<PlcSystemTypeGroup>
    {
        internal PlcSystemTypeGroupComposition(EngineeringObject owner) : base(owner) { }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTag : EngineeringObject
    {
        public PlcTag()
        {
            Define("DataTypeName", "Bool");
            Define("LogicalAddress", "");
        }
    }

    public sealed class PlcUserConstant : EngineeringObject
    {
        public PlcUserConstant()
        {
            Define("DataTypeName", "Int");
            Define("Value", "0");
        }
    }

    public sealed class PlcTagComposition : Composition<PlcTag>
    {
        internal PlcTagComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class PlcUserConstantComposition : Composition<PlcUserConstant>
    {
        internal PlcUserConstantComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class PlcTagTable : EngineeringObject
    {
        public PlcTagTable()
        {
            Tags = new PlcTagComposition(this);
            UserConstants = new PlcUserConstantComposition(this);
        }

        public PlcTagComposition Tags { get; }

        public PlcUserConstantComposition UserConstants { get; }
    }

    public sealed class PlcTagTableComposition : Composition<PlcTagTable>
    {
        internal PlcTagTableComposition(EngineeringObject owner) : base(owner) { }

        public IList<PlcTagTable> Import(FileInfo path, ImportOptions importOptions) => ImportFile(path, importOptions);
    }

    public abstract class PlcTagTableGroup : EngineeringObject
    {
        protected PlcTagTableGroup()
        {
            TagTables = new PlcTagTableComposition(this);
            Groups = new PlcTagTableUserGroupComposition(this);
        }

        public PlcTagTableComposition TagTables { get; }

        public PlcTagTableUserGroupComposition Groups { get; }
    }

    public sealed class PlcTagTableSystemGroup : PlcTagTableGroup { }

    public sealed class PlcTagTableUserGroup : PlcTagTableGroup { }

    public sealed class PlcTagTableUserGroupComposition : Composition<PlcTagTableUserGroup>
    {
        internal PlcTagTableUserGroupComposition(EngineeringObject owner) : base(owner) { }

        public PlcTagTableUserGroup Create(string name) => CreateNamed<PlcTagTableUserGroup>(name);
    }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public sealed class PlcWatchTable : EngineeringObject
    {
        public PlcWatchTable()
        {
            Define("Entries", "");
            Define("IsConsistent", false, true);
        }

        public bool IsConsistent => Get<bool>("IsConsistent");
    }

    public sealed class PlcForceTable : EngineeringObject
    {
        public PlcForceTable()
        {
            Define("Entries", "");
            Define("IsConsistent", false, true);
        }

        public bool IsConsistent => Get<bool>("IsConsistent");
    }

    public sealed class PlcWatchTableComposition : Composition<PlcWatchTable>
    {
        internal PlcWatchTableComposition(EngineeringObject owner) : base(owner) { }

        public IList<PlcWatchTable> Import(FileInfo path, ImportOptions importOptions) => ImportFile(path, importOptions);
    }

    public sealed class PlcForceTableComposition : Composition<PlcForceTable>
    {
        internal PlcForceTableComposition(EngineeringObject owner) : base(owner) { }
    }

    public abstract class PlcWatchAndForceTableGroup : EngineeringObject
    {
        protected PlcWatchAndForceTableGroup()
        {
            WatchTables = new PlcWatchTableComposition(this);
            ForceTables = new PlcForceTableComposition(this);
            Groups = new PlcWatchAndForceTableUserGroupComposition(this);
        }

        public PlcWatchTableComposition WatchTables { get; }

        public PlcForceTableComposition ForceTables { get; }

        public PlcWatchAndForceTableUserGroupComposition Groups { get; }
    }

    public sealed class PlcWatchAndForceTableSystemGroup : PlcWatchAndForceTableGroup { }

    public sealed class PlcWatchAndForceTableUserGroup : PlcWatchAndForceTableGroup { }

    public sealed class PlcWatchAndForceTableUserGroupComposition : Composition<PlcWatchAndForceTableUserGroup>
    {
        internal PlcWatchAndForceTableUserGroupComposition(EngineeringObject owner) : base(owner) { }

        public PlcWatchAndForceTableUserGroup Create(string name) => CreateNamed<PlcWatchAndForceTableUserGroup>(name);
    }
}

namespace Siemens.Engineering.SW.TechnologicalObjects
{
    public sealed class TechnologicalInstanceDB : EngineeringObject
    {
        public TechnologicalInstanceDB()
        {
            Define("TypeIdentifier", "");
            Define("IsKnowHowProtected", false, true);
            Define("IsConsistent", false, true);
        }

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        public bool IsConsistent => Get<bool>("IsConsistent");

        public void Export(FileInfo path, ExportOptions exportOptions, DocumentInfoOptions documentInfoOptions) => Export(path, exportOptions);

        internal override IEnumerable<object> Services() => new object[] { new Compilation(this, false), new CrossReferenceService(this) };
    }

    public sealed class TechnologicalInstanceDBComposition : Composition<TechnologicalInstanceDB>
    {
        internal TechnologicalInstanceDBComposition(EngineeringObject owner) : base(owner) { }

        public IList<TechnologicalInstanceDB> Import(FileInfo path, ImportOptions importOptions) => ImportFile(path, importOptions);
    }

    public sealed class TechnologicalInstanceDBSystemGroup : EngineeringObject
    {
        public TechnologicalInstanceDBSystemGroup() => TechnologicalObjects = new TechnologicalInstanceDBComposition(this);

        public TechnologicalInstanceDBComposition TechnologicalObjects { get; }
    }

    public sealed class TechnologicalInstanceDBUserGroup : EngineeringObject { }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public enum GenerateBlockOption { None = 0, KeepOnError = 1 }

    public interface IGenerateSource : IEngineeringObject { }

    public sealed class PlcExternalSource : EngineeringObject
    {
        private static readonly Regex Unit = new Regex(
            @"^\s*(?<kind>ORGANIZATION_BLOCK|FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE)\s+""?(?<name>[^""\s:]+)""?(?<body>.*?)^\s*END_\k<kind>\b",
            RegexOptions.Singleline | RegexOptions.Multiline);

        internal static readonly Dictionary<string, string> BlockTypes = new Dictionary<string, string>
        {
            ["ORGANIZATION_BLOCK"] = "OB", ["FUNCTION_BLOCK"] = "FB", ["FUNCTION"] = "FC", ["DATA_BLOCK"] = "DB"
        };

        public PlcExternalSource() => Define("Content", "");

        public void GenerateBlocksFromSource(GenerateBlockOption option) => Generate(null, null, option);

        public void GenerateBlocksFromSource(PlcBlockUserGroup targetGroup, GenerateBlockOption option) => Generate(targetGroup, null, option);

        public void GenerateBlocksFromSource(PlcTypeUserGroup targetGroup, GenerateBlockOption option) => Generate(null, targetGroup, option);

        /// <summary>
        /// Makes a block or type of every unit of the source text. A unit without its end is an
        /// error; with KeepOnError the units before it are kept.
        /// </summary>
        private void Generate(PlcBlockGroup blockGroup, PlcTypeGroup typeGroup, GenerateBlockOption option)
        {
            var software = Root<PlcSoftwareBase>();
            blockGroup ??= software.BlockGroup;
            typeGroup ??= software.TypeGroup;
            var text = Get<string>("Content");
            // Units are found only by their header and the matching END_ line, and each body is
            // kept as unparsed text; generation in TIA Portal compiles the source and reports its
            // syntax errors, which this stub never does.
            var units = Unit.Matches(text).Cast<Match>().ToList();
            var declared = Regex.Matches(text, @"^\s*(ORGANIZATION_BLOCK|FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE)\b", RegexOptions.Multiline).Count;
            if (units.Count < declared && option != GenerateBlockOption.KeepOnError)
                throw new EngineeringException($"The source '{Name}' has a unit without its end.");
            foreach (var unit in units)
            {
                var name = unit.Groups["name"].Value;
                if (unit.Groups["kind"].Value == "TYPE")
                {
                    typeGroup.Types.Find(name)?.Delete();
                    var type = typeGroup.Types.Add(new SW.Types.PlcType { Name = name });
                    type.Set("Source", unit.Value.Trim());
                    continue;
                }
                blockGroup.Blocks.Find(name)?.Delete();
                var block = blockGroup.Blocks.Add(new PlcBlock { Name = name });
                block.Set("BlockType", BlockTypes[unit.Groups["kind"].Value]);
                // Every code unit becomes an SCL block and every DATA_BLOCK a DB, whatever syntax
                // the text uses; TIA Portal takes the language from the source, so an STL source
                // there yields STL blocks.
                block.Set("ProgrammingLanguage", unit.Groups["kind"].Value == "DATA_BLOCK" ? ProgrammingLanguage.DB : ProgrammingLanguage.SCL);
                block.Set("Source", unit.Value.Trim());
                var instanceOf = Regex.Match(unit.Groups["body"].Value, @"^\s*""(?<fb>[^""]+)""\s*$", RegexOptions.Multiline);
                if (instanceOf.Success) block.Set("InstanceOfName", instanceOf.Groups["fb"].Value);
            }
            if (units.Count < declared)
                throw new EngineeringException($"The source '{Name}' has a unit without its end.");
        }
    }

    public sealed class PlcExternalSourceComposition : Composition<PlcExternalSource>
    {
        internal PlcExternalSourceComposition(EngineeringObject owner) : base(owner) { }

        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (!File.Exists(path)) throw new EngineeringException($"The file '{path}' does not exist.");
            var source = CreateNamed<PlcExternalSource>(name);
            source.Set("Content", File.ReadAllText(path));
            return source;
        }
    }

    public abstract class PlcExternalSourceGroup : EngineeringObject
    {
        protected PlcExternalSourceGroup()
        {
            ExternalSources = new PlcExternalSourceComposition(this);
            Groups = new PlcExternalSourceUserGroupComposition(this);
        }

        public PlcExternalSourceComposition ExternalSources { get; }

        public PlcExternalSourceUserGroupComposition Groups { get; }
    }

    public sealed class PlcExternalSourceSystemGroup : PlcExternalSourceGroup
    {
        /// <summary>Writes the source text of the blocks and types, a skeleton where one has none.</summary>
        public void GenerateSource(IEnumerable<IGenerateSource> objects, FileInfo path)
        {
            if (path.Exists) throw new EngineeringException($"The file '{path.FullName}' already exists.");
            var keywords = PlcExternalSource.BlockTypes.ToDictionary(k => k.Value, k => k.Key);
            File.WriteAllText(path.FullName, string.Join(Environment.NewLine + Environment.NewLine, objects.Cast<EngineeringObject>().Select(o =>
            {
                // The text is the stored Source attribute or, where that is empty, a skeleton of
                // header, instance line and END_ keyword; TIA Portal instead builds the text from
                // the block's actual declaration and code.
                var source = o.Get<string>("Source");
                if (!string.IsNullOrEmpty(source)) return source;
                var keyword = o is PlcBlock ? keywords.GetValueOrDefault(o.Get<string>("BlockType"), "FUNCTION") : "TYPE";
                var instanceOf = o.Get<string>("InstanceOfName");
                var header = string.IsNullOrEmpty(instanceOf) ? "" : $"\"{instanceOf}\"{Environment.NewLine}";
                return $"{keyword} \"{o.Name}\"{Environment.NewLine}{header}END_{keyword}";
            })) + Environment.NewLine);
        }
    }

    public sealed class PlcExternalSourceUserGroup : PlcExternalSourceGroup { }

    public sealed class PlcExternalSourceUserGroupComposition : Composition<PlcExternalSourceUserGroup>
    {
        internal PlcExternalSourceUserGroupComposition(EngineeringObject owner) : base(owner) { }
    }
}

namespace Siemens.Engineering.SW.Units
{
    public enum UnitRelationType { Order = 0, Reference = 1, Package = 2 }

    public sealed class PlcUnitProvider : IEngineeringService
    {
        internal PlcUnitProvider(PlcUnitSystemGroup group) => UnitGroup = group;

        public PlcUnitSystemGroup UnitGroup { get; }
    }

    public sealed class PlcUnitSystemGroup : EngineeringObject
    {
        public PlcUnitSystemGroup() => Units = new PlcUnitComposition(this);

        public PlcUnitComposition Units { get; }
    }

    public sealed class PlcUnitComposition : Composition<PlcUnit>
    {
        internal PlcUnitComposition(EngineeringObject owner) : base(owner) { }

        public PlcUnit Create(string name) => CreateNamed<PlcUnit>(name);
    }

    public sealed class PlcUnit : PlcSoftwareBase
    {
        public PlcUnit()
        {
            Define("Author", "");
            Define("Namespace", "");
            Define("Comment", "");
            Relations = new PlcUnitRelationComposition(this);
        }

        public string Author
        {
            get => Get<string>("Author");
            set => Set("Author", value);
        }

        public PlcUnitRelationComposition Relations { get; }
    }

    public sealed class PlcUnitRelation : EngineeringObject
    {
        public PlcUnitRelation() => Define("RelationType", UnitRelationType.Order);

        public string RelatedObject => Name;

        public UnitRelationType RelationType => Get<UnitRelationType>("RelationType");
    }

    public sealed class PlcUnitRelationComposition : Composition<PlcUnitRelation>
    {
        internal PlcUnitRelationComposition(EngineeringObject owner) : base(owner) { }

        /// <summary>Relates the unit to an existing other unit, data block outside units or technology object.</summary>
        public PlcUnitRelation Create(string relatedObject, UnitRelationType relationType)
        {
            var software = Owner.Root<PlcSoftware>();
            var found = relationType switch
            {
                UnitRelationType.Order => software?.UnitGroup.Units.Find(relatedObject) != null,
                UnitRelationType.Package => software?.TechnologicalObjectGroup.TechnologicalObjects.Find(relatedObject) != null,
                _ => software?.BlockGroup.Descendants().Any(d => d is PlcBlock && d.Name == relatedObject) == true
            };
            if (!found) throw new EngineeringException($"The object '{relatedObject}' of the {relationType} relation does not exist.");
            var relation = CreateNamed<PlcUnitRelation>(relatedObject);
            relation.Set("RelationType", relationType);
            return relation;
        }
    }
}
