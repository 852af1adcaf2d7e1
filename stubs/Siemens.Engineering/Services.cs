// Stand-in for the host's API (Siemens.Engineering.Cax, .CrossReference, .Safety, .Umac, .Hmi,
// .HmiUnified, .SiVArc and .TestSuite): the project's and devices' services, doing plain work on the
// objects they belong to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.Engineering.TestSuite.SystemTest;

namespace Siemens.Engineering.Cax
{
    public enum CaxImportOptions { MoveToParkingLot = 0, RetainTiaDevice = 1, OverwriteTiaDevice = 2 }

    /// <summary>Writes the project's devices to an AutomationML file and reads devices back from one.</summary>
    public sealed class CaxProvider : IEngineeringService
    {
        private readonly ProjectBase _project;

        internal CaxProvider(ProjectBase project) => _project = project;

        public bool Export(ProjectBase project, FileInfo exportFile, FileInfo logFile)
        {
            var devices = project.Descendants().OfType<Device>().ToList();
            // The file written here holds only a CAEXFile root and an InstanceHierarchy of devices
            // in this stub's own element format, with no role class, interface class or system
            // unit class libraries. The AutomationML file that TIA Portal writes carries those
            // libraries.
            new XElement("CAEXFile", new XAttribute("FileName", exportFile.Name),
                new XElement("InstanceHierarchy", new XAttribute("Name", project.Name), devices.Select(d => Store.ToXml(d)))).Save(exportFile.FullName);
            File.WriteAllLines(logFile.FullName, devices.Select(d => $"Exported device '{d.Name}'."));
            return true;
        }

        public bool Import(FileInfo importFile, FileInfo logFile, CaxImportOptions options)
        {
            var log = new List<string>();
            try
            {
                foreach (var element in XElement.Load(importFile.FullName).Elements("InstanceHierarchy").Elements(nameof(Device)))
                {
                    var device = (Device)Store.Create(element);
                    Store.Read(device, element);
                    var existing = _project.Devices.Find(device.Name);
                    if (existing != null && options == CaxImportOptions.RetainTiaDevice)
                    {
                        log.Add($"Retained device '{device.Name}'.");
                        continue;
                    }
                    if (existing != null && options == CaxImportOptions.OverwriteTiaDevice) existing.Delete();
                    else if (existing != null) device.Name += "_parked";
                    _project.Devices.Add(device);
                    log.Add($"Imported device '{device.Name}'.");
                }
                return true;
            }
            catch (System.Xml.XmlException ex)
            {
                log.Add($"Error: {ex.Message}");
                return false;
            }
            finally
            {
                File.WriteAllLines(logFile.FullName, log);
            }
        }
    }
}

namespace Siemens.Engineering.CrossReference
{
    public enum CrossReferenceFilter { AllObjects = 0, ObjectsWithReferences = 1, ObjectsWithoutReferences = 2, UnusedObjects = 3 }

    public sealed class CrossReferenceResult
    {
        public List<SourceObject> Sources { get; } = new List<SourceObject>();
    }

    public sealed class SourceObject
    {
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public string TypeName { get; internal set; }
        public List<ReferenceObject> References { get; } = new List<ReferenceObject>();
    }

    public sealed class ReferenceObject
    {
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public string TypeName { get; internal set; }
        public List<Location> Locations { get; } = new List<Location>();
    }

    public sealed class Location
    {
        public string Name { get; internal set; }
        public string ReferenceLocation { get; internal set; }
    }

    /// <summary>Finds, in the same PLC software, the objects whose attributes name the object or what it holds.</summary>
    public sealed class CrossReferenceService : IEngineeringService
    {
        private readonly EngineeringObject _object;

        internal CrossReferenceService(EngineeringObject obj) => _object = obj;

        public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
        {
            var result = new CrossReferenceResult();
            var everything = (_object.Root<PlcSoftware>() ?? _object).Descendants().ToList();
            foreach (var source in _object.Descendants().Prepend(_object).Where(o => o.Has("IsConsistent")))
            {
                var item = new SourceObject { Name = source.Name, Path = PathOf(source), TypeName = source.GetType().Name };
                foreach (var user in everything.Where(o => o != source))
                {
                    // In this stub, an object counts as referenced when its name appears as a
                    // token in another object's string attribute, split at quotes, spaces, dots
                    // and similar marks. TIA Portal instead builds cross-references from its own
                    // analysis of the program.
                    var locations = user.GetAttributeInfos().Where(a => a.Name != "Name" && user.GetAttribute(a.Name) is string text
                            && text.Split('"', ';', ' ', '\n', '\r', '\t', '(', ')', '.', ':', ',').Contains(source.Name))
                        .Select(a => new Location { Name = a.Name, ReferenceLocation = "@" + a.Name }).ToList();
                    if (locations.Count == 0) continue;
                    var reference = new ReferenceObject { Name = user.Name, Path = PathOf(user), TypeName = user.GetType().Name };
                    reference.Locations.AddRange(locations);
                    item.References.Add(reference);
                }
                var keep = filter switch
                {
                    CrossReferenceFilter.ObjectsWithReferences => item.References.Count > 0,
                    CrossReferenceFilter.AllObjects => true,
                    _ => item.References.Count == 0
                };
                if (keep) result.Sources.Add(item);
            }
            return result;
        }

        private static string PathOf(EngineeringObject obj)
        {
            var names = new List<string>();
            for (var o = obj; o != null && !(o is ProjectBase); o = o.Owner) names.Insert(0, o.Name);
            return string.Join("\\", names);
        }
    }
}

namespace Siemens.Engineering.Safety
{
    public enum BlockNumbersManagementMode { Manually = 0, System = 1 }

    public enum SafetyPrintoutFilePrinter { PDF = 0 }

    public enum SafetyPrintoutOption { None = 0, VisibleProteffo = 1 }

    public sealed class SafetySystemVersion
    {
        internal SafetySystemVersion(string value) => Value = value;

        public string Value { get; }
    }

    /// <summary>The safety program of an F-CPU: its settings, runtime groups and offline password.</summary>
    public sealed class SafetyAdministration : EngineeringObject, IEngineeringService
    {
        private bool _loggedOn;

        public SafetyAdministration()
        {
            Define("OfflineSerialNumber", "", true);
            Define("OfflineProgramPassword", "");
            Settings = new SafetySettings { Owner = this };
            RuntimeGroups = new RuntimeGroupComposition(this);
        }

        public SafetySettings Settings { get; private set; }

        public RuntimeGroupComposition RuntimeGroups { get; }

        public bool IsSafetyOfflineProgramPasswordSet => Get<string>("OfflineProgramPassword").Length > 0;

        public bool IsLoggedOnToSafetyOfflineProgram => _loggedOn;

        public void LoginToSafetyOfflineProgram(SecureString password)
        {
            if (new NetworkCredential("", password).Password != Get<string>("OfflineProgramPassword"))
                throw new EngineeringException("The password of the safety offline program is wrong.");
            _loggedOn = true;
        }
    }

    public sealed class SafetySettings : EngineeringObject
    {
        public SafetySettings()
        {
            Define("ActivationOfFChangeHistory", false);
            Define("CreateDriverInstanceDataBlocksWithoutPrefix", false);
            Define("SafetyModeCanBeDisabled", true);
            Define("SafetySystemVersion", "V2.2");
            Define("ApplicableSafetySystemVersions", "V2.2", true);
            AssignmentOfBlockNumbers = new SafetyBlockNumbers { Owner = this };
        }

        public bool ActivationOfFChangeHistory
        {
            get => Get<bool>("ActivationOfFChangeHistory");
            set => Set("ActivationOfFChangeHistory", value);
        }

        public bool CreateDriverInstanceDataBlocksWithoutPrefix
        {
            get => Get<bool>("CreateDriverInstanceDataBlocksWithoutPrefix");
            set => Set("CreateDriverInstanceDataBlocksWithoutPrefix", value);
        }

        public bool SafetyModeCanBeDisabled
        {
            get => Get<bool>("SafetyModeCanBeDisabled");
            set => Set("SafetyModeCanBeDisabled", value);
        }

        public SafetySystemVersion SafetySystemVersion => new SafetySystemVersion(Get<string>("SafetySystemVersion"));

        public SafetyBlockNumbers AssignmentOfBlockNumbers { get; private set; }

        public IList<SafetySystemVersion> GetApplicableSafetySystemVersions() =>
            Get<string>("ApplicableSafetySystemVersions").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(v => new SafetySystemVersion(v)).ToList();

        public override void SetAttribute(string name, object value)
        {
            if (value is SafetySystemVersion version)
            {
                if (GetApplicableSafetySystemVersions().All(v => v.Value != version.Value))
                    throw new EngineeringException($"The safety system version '{version.Value}' is not applicable.");
                value = version.Value;
            }
            base.SetAttribute(name, value);
        }
    }

    /// <summary>The F-block number ranges; a lower bound may not pass its upper bound.</summary>
    public sealed class SafetyBlockNumbers : EngineeringObject
    {
        public SafetyBlockNumbers()
        {
            Define("ManagementMode", BlockNumbersManagementMode.System);
            foreach (var kind in new[] { "DB", "FB", "FC" })
            {
                Define("From" + kind, (ushort)1);
                Define("To" + kind, (ushort)(kind == "DB" ? 59999 : 65535));
            }
        }

        public BlockNumbersManagementMode ManagementMode { get => Get<BlockNumbersManagementMode>("ManagementMode"); set => Set("ManagementMode", value); }
        public ushort FromDB { get => Get<ushort>("FromDB"); set => Bound("FromDB", value, "ToDB", true); }
        public ushort FromFB { get => Get<ushort>("FromFB"); set => Bound("FromFB", value, "ToFB", true); }
        public ushort FromFC { get => Get<ushort>("FromFC"); set => Bound("FromFC", value, "ToFC", true); }
        public ushort ToDB { get => Get<ushort>("ToDB"); set => Bound("ToDB", value, "FromDB", false); }
        public ushort ToFB { get => Get<ushort>("ToFB"); set => Bound("ToFB", value, "FromFB", false); }
        public ushort ToFC { get => Get<ushort>("ToFC"); set => Bound("ToFC", value, "FromFC", false); }

        private void Bound(string name, ushort value, string other, bool lower)
        {
            if (lower ? value > Get<ushort>(other) : value < Get<ushort>(other))
                throw new EngineeringException($"{name} {value} does not fit {other} {Get<ushort>(other)}.");
            Set(name, value);
        }
    }

    public sealed class RuntimeGroup : EngineeringObject
    {
        public RuntimeGroup()
        {
            foreach (var name in new[] { "FOBEventClass", "FOBName", "InfoDbName", "MainSafetyBlockIDbName", "MainSafetyBlockName", "PostProcessingName", "PreProcessingName" })
                Define(name, "");
            foreach (var name in new[] { "FOBCycleTime", "FOBNumber", "FOBPhaseShift", "FOBPriority" }) Define(name, 0);
            Define("MaximumCycleTime", 400000);
            Define("WarnCycleTime", 200000);
        }

        public string FOBEventClass => Get<string>("FOBEventClass");
        public string FOBName => Get<string>("FOBName");
        public string InfoDbName { get => Get<string>("InfoDbName"); set => Set("InfoDbName", value); }
        public string MainSafetyBlockIDbName => Get<string>("MainSafetyBlockIDbName");
        public string MainSafetyBlockName => Get<string>("MainSafetyBlockName");
        public int MaximumCycleTime { get => Get<int>("MaximumCycleTime"); set => Set("MaximumCycleTime", value); }
        public int WarnCycleTime { get => Get<int>("WarnCycleTime"); set => Set("WarnCycleTime", value); }
        public string PostProcessingName { get => Get<string>("PostProcessingName"); set => Set("PostProcessingName", value); }
        public string PreProcessingName { get => Get<string>("PreProcessingName"); set => Set("PreProcessingName", value); }
    }

    public sealed class RuntimeGroupComposition : Composition<RuntimeGroup>
    {
        internal RuntimeGroupComposition(EngineeringObject owner) : base(owner) { }

        public RuntimeGroup Create(string name, PlcBlock mainSafetyBlock, PlcBlock instanceDataBlock)
        {
            var group = CreateNamed<RuntimeGroup>(name);
            group.Set("MainSafetyBlockName", mainSafetyBlock.Name);
            group.Set("MainSafetyBlockIDbName", instanceDataBlock.Name);
            group.Set("InfoDbName", name + "_Info");
            return group;
        }
    }

    /// <summary>Writes the safety summary of the CPU as a text document.</summary>
    public sealed class SafetyPrintout : IEngineeringService
    {
        private readonly SafetyAdministration _safety;

        internal SafetyPrintout(SafetyAdministration safety) => _safety = safety;

        public bool Print(SafetyPrintoutFilePrinter printer, FileInfo file, string documentLayout, SafetyPrintoutOption option)
        {
            Directory.CreateDirectory(file.DirectoryName);
            var lines = new List<string> { $"Safety summary of '{_safety.Owner.Name}' ({documentLayout}, {printer})" };
            lines.AddRange(_safety.Settings.GetAttributeInfos().Select(a => $"{a.Name}: {Store.Format(_safety.Settings.GetAttribute(a.Name))}"));
            lines.AddRange(_safety.RuntimeGroups.Select(g => $"Runtime group '{g.Name}': {g.MainSafetyBlockName}, {g.MainSafetyBlockIDbName}"));
            // Whatever printer value is passed, this stub writes plain text lines and uses the
            // layout name only in the heading. TIA Portal writes the safety printout as a PDF
            // document in the chosen layout.
            File.WriteAllLines(file.FullName, lines);
            return true;
        }
    }
}

namespace Siemens.Engineering.Umac
{
    /// <summary>The project's users and roles; a project with users opens only for one of them.</summary>
    public sealed class UmacConfigurator : EngineeringObject, IEngineeringService
    {
        public UmacConfigurator()
        {
            ProjectUsers = new UmacUserComposition(this);
            CustomRoles = new UmacRoleComposition(this);
        }

        public UmacUserComposition ProjectUsers { get; }

        public UmacRoleComposition CustomRoles { get; }

        internal void Authorize(UmacDelegate umacDelegate, UmcServerConfigurator server)
        {
            if (ProjectUsers.Count == 0) return;
            if (umacDelegate == null) throw new EngineeringException("The project is protected: credentials are required.");
            var credentials = new UmacCredentials();
            umacDelegate(credentials);
            var granted = credentials.Type == UmacUserType.Project
                ? ProjectUsers.Find(credentials.Name)?.Get<string>("PasswordHash") == UmacUser.Hash(credentials.Password)
                : server.Users.Find(credentials.Name) != null;
            if (!granted) throw new EngineeringException($"Access to the project is denied for '{credentials.Name}'.");
        }
    }

    public sealed class UmcServerConfigurator : EngineeringObject, IEngineeringService
    {
        public UmcServerConfigurator()
        {
            Users = new UmcUserComposition(this);
            UserGroups = new UmcUserComposition(this);
        }

        public UmcUserComposition Users { get; }

        public UmcUserComposition UserGroups { get; }
    }

    /// <summary>A user, role or group; its roles or rights are kept as one list.</summary>
    public abstract class UmacEntry : EngineeringObject
    {
        protected UmacEntry()
        {
            Define("Comment", "");
            Define("Rights", "");
        }

        public string Comment { get => Get<string>("Comment"); set => Set("Comment", value); }

        public IList<string> Rights
        {
            get => Get<string>("Rights").Split(';', StringSplitOptions.RemoveEmptyEntries);
            set => Set("Rights", string.Join(";", value));
        }
    }

    public sealed class UmacUser : UmacEntry
    {
        public UmacUser() => Define("PasswordHash", "", true);

        internal static string Hash(SecureString password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new NetworkCredential("", password).Password ?? "")));
    }

    public sealed class UmacRole : UmacEntry { }

    public sealed class UmcUser : UmacEntry { }

    public sealed class UmacUserComposition : Composition<UmacUser>
    {
        internal UmacUserComposition(EngineeringObject owner) : base(owner) { }

        public UmacUser Create(string name, SecureString password)
        {
            var user = CreateNamed<UmacUser>(name);
            user.Set("PasswordHash", UmacUser.Hash(password));
            return user;
        }
    }

    public sealed class UmacRoleComposition : Composition<UmacRole>
    {
        internal UmacRoleComposition(EngineeringObject owner) : base(owner) { }

        public UmacRole Create(string name) => CreateNamed<UmacRole>(name);
    }

    public sealed class UmcUserComposition : Composition<UmcUser>
    {
        internal UmcUserComposition(EngineeringObject owner) : base(owner) { }

        public UmcUser Create(string name) => CreateNamed<UmcUser>(name);
    }
}

namespace Siemens.Engineering.Hmi
{
    public sealed class HmiTarget : Software
    {
        public HmiTarget() => Screens = new HmiScreenComposition(this);

        public HmiScreenComposition Screens { get; }

        internal override IEnumerable<object> Services() => new object[] { new Compilation(this, false) };
    }

    public sealed class HmiScreen : EngineeringObject
    {
        public HmiScreen() => Define("Source", "");
    }

    public sealed class HmiScreenComposition : Composition<HmiScreen>
    {
        internal HmiScreenComposition(EngineeringObject owner) : base(owner) { }
    }
}

namespace Siemens.Engineering.HmiUnified
{
    public sealed class HmiSoftware : Software { }
}

namespace Siemens.Engineering.SiVArc
{
    [Flags]
    public enum GenerationOptions { None = 0, GenerateTaggedOnly = 1, ExecuteCompilation = 2 }

    /// <summary>Generates a screen in each named HMI for every block of each named PLC.</summary>
    public sealed class Sivarc : IEngineeringService
    {
        private readonly ProjectBase _project;

        internal Sivarc(ProjectBase project) => _project = project;

        public void Generate(IEnumerable<string> hmiNames, IEnumerable<string> plcNames, GenerationOptions options)
        {
            var devices = _project.Descendants().OfType<Device>().ToList();
            var software = devices.SelectMany(d => d.Descendants()).OfType<PlcSoftware>().ToList();
            foreach (var hmiName in hmiNames)
            {
                var hmi = devices.FirstOrDefault(d => d.Name == hmiName)?.Descendants().OfType<Hmi.HmiTarget>().FirstOrDefault()
                    ?? throw new EngineeringException($"The HMI '{hmiName}' does not exist.");
                foreach (var plcName in plcNames)
                {
                    var plc = software.FirstOrDefault(s => s.Name == plcName) ?? throw new EngineeringException($"The PLC '{plcName}' does not exist.");
                    // This stub gives every block of the PLC a screen and never reads the
                    // GenerateTaggedOnly flag. SiVArc itself generates screens from the screen
                    // rules defined in the project.
                    foreach (var block in plc.Descendants().OfType<PlcBlock>())
                    {
                        var name = $"{plcName}_{block.Name}";
                        hmi.Screens.Find(name)?.Delete();
                        hmi.Screens.Add(new Hmi.HmiScreen { Name = name }).Set("Source", $"\"{plcName}\".\"{block.Name}\"");
                    }
                }
                if (options.HasFlag(GenerationOptions.ExecuteCompilation)) hmi.GetService<ICompilable>().Compile();
            }
        }
    }
}

namespace Siemens.Engineering.TestSuite
{
    public sealed class TestSuiteService : EngineeringObject, IEngineeringService
    {
        public TestSuiteService()
        {
            ApplicationTestGroup = new ApplicationTestGroup { Owner = this };
            SystemTestGroup = new SystemTestGroup { Owner = this };
            StyleGuideGroup = new StyleGuideGroup { Owner = this };
        }

        public ApplicationTestGroup ApplicationTestGroup { get; private set; }

        public SystemTestGroup SystemTestGroup { get; private set; }

        public StyleGuideGroup StyleGuideGroup { get; private set; }
    }

    /// <summary>A test object saved as a file of its own.</summary>
    public abstract class TestObject : EngineeringObject
    {
        public bool SaveToFile(FileInfo path)
        {
            if (path.Exists) throw new EngineeringException($"The file '{path.FullName}' already exists.");
            Store.ToXml(this).Save(path.FullName);
            return true;
        }
    }
}

namespace Siemens.Engineering.TestSuite.ApplicationTest
{
    public enum ExecutionMode { Online = 0, Offline = 1 }

    public sealed class ApplicationTestGroup : EngineeringObject
    {
        public ApplicationTestGroup() => TestCases = new TestCaseComposition(this);

        public TestCaseComposition TestCases { get; }
    }

    public sealed class TestCaseComposition : Composition<TestCase>
    {
        internal TestCaseComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class TestCase : TestObject
    {
        public TestCase()
        {
            Define("ScopePlc", "");
            Define("ScopeInstance", "");
            Define("ExecutionMode", ExecutionMode.Online);
        }

        /// <summary>Scopes the test to the whole PLC, replacing an instance scoped before.</summary>
        public void SetScope(PlcSoftware plc)
        {
            Set("ScopePlc", plc?.Name ?? throw new EngineeringException("A PLC is required for the scope."));
            Set("ScopeInstance", "");
            Set("ExecutionMode", ExecutionMode.Online);
        }

        /// <summary>Scopes the test to an instance, which must be a block of the PLC.</summary>
        public void SetScope(PlcSoftware plc, string instanceName, ExecutionMode mode)
        {
            if (plc.Descendants().OfType<PlcBlock>().All(b => b.Name != instanceName))
                throw new EngineeringException($"The PLC '{plc.Name}' has no instance '{instanceName}'.");
            SetScope(plc);
            Set("ScopeInstance", instanceName);
            Set("ExecutionMode", mode);
        }
    }
}

namespace Siemens.Engineering.TestSuite.SystemTest
{
    public enum ServerInterfaces { Symbolic = 0, Numeric = 1 }

    public sealed class SystemTestGroup : EngineeringObject
    {
        public SystemTestGroup() => TestCases = new SystemTestCaseComposition(this);

        public SystemTestCaseComposition TestCases { get; }
    }

    public sealed class SystemTestCaseComposition : Composition<SystemTestCase>
    {
        internal SystemTestCaseComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class SystemTestCase : TestObject
    {
        public SystemTestCase()
        {
            Define("ServerAddress", "");
            Define("ServerInterface", ServerInterfaces.Symbolic);
            Define("InterfaceFolder", "");
        }

        public void SetScope(string serverAddress, ServerInterfaces serverInterface)
        {
            if (!Uri.TryCreate(serverAddress, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
                throw new EngineeringException($"'{serverAddress}' is not an OPC UA server address.");
            Set("ServerAddress", serverAddress);
            Set("ServerInterface", serverInterface);
            Set("InterfaceFolder", "");
        }

        public void SetScope(string serverAddress, ServerInterfaces serverInterface, DirectoryInfo interfaceFolder)
        {
            if (!interfaceFolder.Exists) throw new EngineeringException($"The folder '{interfaceFolder.FullName}' does not exist.");
            SetScope(serverAddress, serverInterface);
            Set("InterfaceFolder", interfaceFolder.FullName);
        }
    }
}

namespace Siemens.Engineering.TestSuite.StyleGuide
{
    public sealed class StyleGuideGroup : EngineeringObject
    {
        public StyleGuideGroup() => RuleSets = new RuleSetComposition(this);

        public RuleSetComposition RuleSets { get; }
    }

    public sealed class RuleSetComposition : Composition<RuleSet>
    {
        internal RuleSetComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class RuleSet : TestObject
    {
        public RuleSet() => Define("Rules", "");
    }
}
