// Stand-in for the host's API (Siemens.Engineering.HW, .Compiler, .Online, .Connection, .Download,
// .Compare): devices and their items, compiling, going online, downloading and comparing, with the
// online state kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    public enum DeviceItemClassifications { None = 0, CPU = 1, HM = 2 }

    public abstract class Software : EngineeringObject { }

    public sealed class DeviceComposition : Composition<Device>
    {
        internal DeviceComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class DeviceItemComposition : Composition<DeviceItem>
    {
        internal DeviceItemComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class DeviceUserGroupComposition : Composition<DeviceUserGroup>
    {
        internal DeviceUserGroupComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class DeviceUserGroup : EngineeringObject
    {
        public DeviceUserGroup()
        {
            Devices = new DeviceComposition(this);
            Groups = new DeviceUserGroupComposition(this);
        }

        public DeviceComposition Devices { get; }

        public DeviceUserGroupComposition Groups { get; }
    }

    public sealed class DeviceSystemGroup : EngineeringObject
    {
        public DeviceSystemGroup() => Devices = new DeviceComposition(this);

        public DeviceComposition Devices { get; }
    }

    public sealed class Device : EngineeringObject
    {
        public Device()
        {
            Define("TypeIdentifier", "");
            DeviceItems = new DeviceItemComposition(this);
        }

        public DeviceItemComposition DeviceItems { get; }

        public void ShowInEditor(View view) => Root<TiaPortal>()?.Show($"{view} view of device '{Name}'");

        internal override IEnumerable<object> Services() => new object[] { new Compilation(this, true) };
    }

    public sealed class DeviceItem : EngineeringObject
    {
        private ConnectionConfiguration _configuration;
        internal OnlineState OnlineState = OnlineState.Offline;
        internal XElement OnlineSoftware;

        public DeviceItem()
        {
            Define("Classification", DeviceItemClassifications.None, true);
            Define("TypeIdentifier", "");
            Define("AvailableTypeIdentifiers", "", true);
            Define("ModuleDescriptionUpdateAvailable", false, true);
            DeviceItems = new DeviceItemComposition(this);
        }

        public DeviceItemClassifications Classification => Get<DeviceItemClassifications>("Classification");

        public DeviceItemComposition DeviceItems { get; }

        internal Software Software { get; set; }

        internal SafetyAdministration Safety { get; set; }

        public string TypeIdentifier => Get<string>("TypeIdentifier");

        /// <summary>The type identifiers this item can be changed to, as its catalog entry lists them.</summary>
        public IList<string> AvailableTypeIdentifiers =>
            Get<string>("AvailableTypeIdentifiers").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public void ChangeType(string typeIdentifier)
        {
            if (!AvailableTypeIdentifiers.Contains(typeIdentifier))
                throw new EngineeringException($"'{Name}' cannot be changed to '{typeIdentifier}'.");
            Set("TypeIdentifier", typeIdentifier);
        }

        internal ConnectionConfiguration Configuration => _configuration ??= new ConnectionConfiguration(this);

        internal string Address => Descendants().Prepend(this).Select(d => d.Get<string>("IpAddress")).FirstOrDefault(a => a != null);

        internal override IEnumerable<object> Services()
        {
            var services = new List<object> { new Compilation(this, true) };
            if (Software != null) services.Add(new SoftwareContainer(Software));
            if (TypeIdentifier.Length > 0) services.Add(new ModuleDescriptionUpdater(this));
            if (Classification == DeviceItemClassifications.CPU)
                services.AddRange(new object[] { new OnlineProvider(this), new DownloadProvider(this), new WebserverUserDefinedPages(this) });
            if (Safety != null) services.AddRange(new object[] { Safety, new SafetyPrintout(Safety) });
            return services;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer : IEngineeringService
    {
        internal SoftwareContainer(Software software) => Software = software;

        public Software Software { get; }
    }

    public sealed class ModuleDescriptionUpdater : IEngineeringService
    {
        private readonly DeviceItem _item;

        internal ModuleDescriptionUpdater(DeviceItem item) => _item = item;

        public bool CanUpdate => _item.Get<bool>("ModuleDescriptionUpdateAvailable");

        public bool UpdateModuleDescription()
        {
            if (!CanUpdate) throw new EngineeringException($"The module description of '{_item.Name}' is up to date.");
            _item.Set("ModuleDescriptionUpdateAvailable", false);
            return true;
        }
    }

    public enum WebDBGenerateOptions { None = 0, Override = 1 }

    public sealed class WebserverUserDefinedPages : IEngineeringService
    {
        private readonly DeviceItem _item;

        internal WebserverUserDefinedPages(DeviceItem item) => _item = item;

        /// <summary>Makes one data block holding the pages of the folder, named after the application.</summary>
        public void GenerateBlocks(DirectoryInfo htmlDirectory, FileInfo defaultPage, string applicationName, WebDBGenerateOptions options)
        {
            if (!htmlDirectory.Exists) throw new EngineeringException($"The folder '{htmlDirectory.FullName}' does not exist.");
            if (!defaultPage.Exists) throw new EngineeringException($"The default page '{defaultPage.FullName}' does not exist.");
            var blocks = ((PlcSoftware)_item.Software).BlockGroup.Blocks;
            var existing = blocks.Find(applicationName);
            if (existing != null)
            {
                if (options != WebDBGenerateOptions.Override) throw new EngineeringException($"The block '{applicationName}' already exists.");
                existing.Delete();
            }
            var block = blocks.Add(new SW.Blocks.PlcBlock { Name = applicationName });
            block.SetAttribute("ProgrammingLanguage", SW.Blocks.ProgrammingLanguage.DB);
            // Siemens.Engineering generates web data blocks that hold the pages' content. This
            // stub adds a single DB whose Source attribute holds only the sorted relative file
            // names, joined by ';'. The default page is checked to exist but is not stored.
            block.SetAttribute("Source", string.Join(";", htmlDirectory.EnumerateFiles("*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(htmlDirectory.FullName, f.FullName)).OrderBy(f => f)));
        }
    }
}

namespace Siemens.Engineering.Compiler
{
    public enum CompilerResultState { Success = 0, Information = 1, Warning = 2, Error = 3 }

    public interface ICompilable : IEngineeringService
    {
        CompilerResult Compile();
    }

    public sealed class CompilerResultMessageComposition : List<CompilerResultMessage> { }

    public sealed class CompilerResultMessage
    {
        internal CompilerResultMessage(string path, string description, CompilerResultState state)
        {
            Path = path;
            Description = description;
            State = state;
        }

        public string Path { get; }
        public string Description { get; }
        public CompilerResultState State { get; internal set; }
        public CompilerResultMessageComposition Messages { get; } = new CompilerResultMessageComposition();
    }

    public sealed class CompilerResult
    {
        public CompilerResultState State { get; internal set; }
        public int ErrorCount { get; internal set; }
        public int WarningCount { get; internal set; }
        public CompilerResultMessageComposition Messages { get; } = new CompilerResultMessageComposition();
    }

    /// <summary>
    /// Compiles an object and what it holds. Hardware: every address must be valid and unique in the
    /// project. Software: every object named by InstanceOfName and every tag named in Entries must exist
    /// in the same PLC software.
    /// An object without errors becomes consistent.
    /// </summary>
    internal sealed class Compilation : ICompilable
    {
        private readonly EngineeringObject _target;
        private readonly bool _hardware;

        internal Compilation(EngineeringObject target, bool hardware)
        {
            _target = target;
            _hardware = hardware;
        }

        /// <summary>
        /// Unlike Siemens.Engineering, no program code or hardware configuration is translated
        /// here. Results come only from the reference and address checks below.
        /// </summary>
        public CompilerResult Compile()
        {
            var result = new CompilerResult();
            var objects = _target.Descendants().Where(d => _hardware ? d is DeviceItem : d.Has("IsConsistent")).Prepend(_target);
            foreach (var obj in objects)
            {
                var message = new CompilerResultMessage(obj.Name, "", CompilerResultState.Success);
                message.Messages.AddRange(_hardware ? CheckHardware(obj) : CheckSoftware(obj));
                if (message.Messages.Count == 0)
                    message.Messages.Add(new CompilerResultMessage("", $"{obj.GetType().Name} '{obj.Name}' was compiled successfully.", CompilerResultState.Success));
                message.State = message.Messages.Max(m => m.State);
                result.ErrorCount += message.Messages.Count(m => m.State == CompilerResultState.Error);
                result.WarningCount += message.Messages.Count(m => m.State == CompilerResultState.Warning);
                if (obj.Has("IsConsistent"))
                    obj.Mark("IsConsistent", message.State != CompilerResultState.Error);
                result.Messages.Add(message);
            }
            result.State = result.ErrorCount > 0 ? CompilerResultState.Error : result.WarningCount > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
            result.Messages.Add(new CompilerResultMessage("", $"Compiling finished (errors: {result.ErrorCount}; warnings: {result.WarningCount})", result.State));
            return result;
        }

        private static IEnumerable<CompilerResultMessage> CheckSoftware(EngineeringObject obj)
        {
            var reference = obj.Get<string>("InstanceOfName");
            var software = obj.Root<PlcSoftware>();
            if (!string.IsNullOrEmpty(reference) && software != null && software.Descendants().All(d => d.Name != reference || d == obj))
                yield return new CompilerResultMessage("", $"The object '{reference}' used by '{obj.Name}' does not exist.", CompilerResultState.Error);
            foreach (var tag in (obj.Get<string>("Entries") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (software?.Descendants().Any(d => d is SW.Tags.PlcTag && d.Name == tag) == false)
                    yield return new CompilerResultMessage("", $"The tag '{tag}' used by '{obj.Name}' does not exist.", CompilerResultState.Error);
        }

        private static IEnumerable<CompilerResultMessage> CheckHardware(EngineeringObject obj)
        {
            var address = obj.Get<string>("IpAddress");
            if (address == null) yield break;
            if (!IPAddress.TryParse(address, out _))
                yield return new CompilerResultMessage("", $"The address '{address}' of '{obj.Name}' is not valid.", CompilerResultState.Error);
            else if (obj.Root<ProjectBase>()?.Descendants().Count(d => d != obj && d.Get<string>("IpAddress") == address) > 0)
                yield return new CompilerResultMessage("", $"The address '{address}' of '{obj.Name}' is used more than once.", CompilerResultState.Error);
        }
    }
}

namespace Siemens.Engineering.Connection
{
    public interface IConfiguration { }

    public sealed class ConnectionConfiguration
    {
        private static readonly string[] ModeNames = { "PN/IE", "TCP_IP", "MPI", "PROFIBUS", "RS_232" };

        internal ConnectionConfiguration(DeviceItem item) =>
            Modes = new ConfigurationModeComposition(ModeNames.Select(n => new ConfigurationMode(n)));

        public bool IsConfigured => Applied != null;

        internal ConfigurationAddress Applied { get; private set; }

        public ConfigurationModeComposition Modes { get; }

        public void ApplyConfiguration(IConfiguration configuration) =>
            Applied = configuration as ConfigurationAddress ?? throw new EngineeringException("Only an address can be applied.");
    }

    public sealed class ConfigurationModeComposition : List<ConfigurationMode>
    {
        internal ConfigurationModeComposition(IEnumerable<ConfigurationMode> modes) : base(modes) { }

        public ConfigurationMode Find(string name) => this.FirstOrDefault(m => m.Name == name);
    }

    public sealed class ConfigurationMode
    {
        internal ConfigurationMode(string name) => Name = name;

        public string Name { get; }

        /// <summary>The network interfaces of this machine.</summary>
        public ConfigurationPcInterfaceComposition PcInterfaces { get; } = new ConfigurationPcInterfaceComposition(
            NetworkInterface.GetAllNetworkInterfaces().Select(n => new ConfigurationPcInterface(n.Name)));
    }

    public sealed class ConfigurationPcInterfaceComposition : List<ConfigurationPcInterface>
    {
        internal ConfigurationPcInterfaceComposition(IEnumerable<ConfigurationPcInterface> interfaces) : base(interfaces) { }

        /// <summary>
        /// Siemens.Engineering uses the number to tell apart interfaces of the same name. This stub
        /// finds only number 1 and returns null for any other number.
        /// </summary>
        public ConfigurationPcInterface Find(string name, int number) => number == 1 ? this.FirstOrDefault(i => i.Name == name) : null;
    }

    public sealed class ConfigurationPcInterface
    {
        internal ConfigurationPcInterface(string name) => Name = name;

        public string Name { get; }

        public ConfigurationAddressComposition Addresses { get; } = new ConfigurationAddressComposition();
    }

    public sealed class ConfigurationAddressComposition : List<ConfigurationAddress>
    {
        public ConfigurationAddress Find(string address) => this.FirstOrDefault(a => a.Name == address);

        public ConfigurationAddress Create(string address)
        {
            if (!IPAddress.TryParse(address, out _)) throw new EngineeringException($"'{address}' is not an address.");
            var created = new ConfigurationAddress(address);
            Add(created);
            return created;
        }
    }

    public sealed class ConfigurationAddress : IConfiguration
    {
        internal ConfigurationAddress(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Siemens.Engineering.Online
{
    public enum OnlineState { Offline = 0, Connecting = 1, Online = 2, Incompatible = 3, NotReachable = 4, Protected = 5, Disconnecting = 6 }

    public sealed class OnlineProvider : IEngineeringService
    {
        private readonly DeviceItem _item;

        internal OnlineProvider(DeviceItem item) => _item = item;

        public OnlineState State => _item.OnlineState;

        public ConnectionConfiguration Configuration => _item.Configuration;

        /// <summary>Reaches the CPU when the applied address is the CPU's own.</summary>
        public OnlineState GoOnline()
        {
            if (!Configuration.IsConfigured) throw new EngineeringException("The connection is not configured.");
            // No device is contacted in this stub. The state depends only on comparing the applied
            // address with the IpAddress attribute found in memory, so Protected, Incompatible and
            // the other states never come back.
            return _item.OnlineState = Configuration.Applied.Name == _item.Address ? OnlineState.Online : OnlineState.NotReachable;
        }

        public void GoOffline() => _item.OnlineState = OnlineState.Offline;
    }
}

namespace Siemens.Engineering.Download.Configurations
{
    public class DownloadConfiguration
    {
        internal DownloadConfiguration(string message) => Message = message;

        public string Message { get; }
    }

    public enum StopModulesSelections { NoAction = 0, StopAll = 1 }

    /// <summary>Asked before a download: the modules must be stopped for it to go ahead.</summary>
    public sealed class StopModules : DownloadConfiguration
    {
        internal StopModules() : base("Stop the modules") { }

        public StopModulesSelections CurrentSelection { get; set; }
    }

    public enum StartModulesSelections { NoAction = 0, StartModule = 1 }

    /// <summary>Asked after a download: whether the stopped modules start again.</summary>
    public sealed class StartModules : DownloadConfiguration
    {
        internal StartModules() : base("Start the modules") { }

        public StartModulesSelections CurrentSelection { get; set; }
    }
}

namespace Siemens.Engineering.Download
{
    [Flags]
    public enum DownloadOptions { None = 0, Hardware = 1, Software = 2 }

    public enum DownloadResultState { Success = 0, Information = 1, Warning = 2, Error = 3 }

    public delegate void DownloadConfigurationDelegate(DownloadConfiguration configuration);

    /// <summary>
    /// Siemens.Engineering's download result also exposes messages and error and warning counts.
    /// Here only State is public, and the text is reachable only through ToString.
    /// </summary>
    public sealed class DownloadResult
    {
        internal DownloadResult(DownloadResultState state, string message)
        {
            State = state;
            Message = message;
        }

        public DownloadResultState State { get; }

        internal string Message { get; }

        public override string ToString() => $"{State}: {Message}";
    }

    public sealed class DownloadProvider : IEngineeringService
    {
        private readonly DeviceItem _item;

        internal DownloadProvider(DeviceItem item) => _item = item;

        public ConnectionConfiguration Configuration => _item.Configuration;

        /// <summary>Loads the software into the CPU's memory when the target address is the CPU's own and it compiles.</summary>
        public DownloadResult Download(IConfiguration target, DownloadConfigurationDelegate preDownloadDelegate,
            DownloadConfigurationDelegate postDownloadDelegate, DownloadOptions options)
        {
            if (!(target is ConfigurationAddress address) || address.Name != _item.Address)
                return new DownloadResult(DownloadResultState.Error, $"The target '{(target as ConfigurationAddress)?.Name}' is not reachable.");
            var software = _item.Software as PlcSoftware;
            if (options.HasFlag(DownloadOptions.Software) && software != null)
            {
                var compiled = software.GetService<ICompilable>().Compile();
                if (compiled.ErrorCount > 0)
                    return new DownloadResult(DownloadResultState.Error, $"The software of '{_item.Name}' has {compiled.ErrorCount} compile errors.");
            }
            // Siemens.Engineering sends the data to the device and may call the pre-download
            // delegate several times with other configuration kinds. This stub calls each delegate
            // exactly once, with StopModules before and StartModules after. The download itself
            // only keeps the software's XML in memory for later comparison.
            var stop = new StopModules();
            preDownloadDelegate?.Invoke(stop);
            if (stop.CurrentSelection != StopModulesSelections.StopAll)
                return new DownloadResult(DownloadResultState.Error, $"The modules of '{_item.Name}' were not stopped for the download.");
            if (options.HasFlag(DownloadOptions.Software) && software != null) _item.OnlineSoftware = Store.ToXml(software);
            var start = new StartModules();
            postDownloadDelegate?.Invoke(start);
            string state = start.CurrentSelection == StartModulesSelections.StartModule ? "started" : "left stopped";
            return new DownloadResult(DownloadResultState.Success, $"{options} downloaded to '{_item.Name}' at {address.Name}; modules {state}.");
        }
    }
}

namespace Siemens.Engineering.Compare
{
    /// <summary>
    /// Siemens.Engineering has further states, such as FolderContentsIdentical. This stub uses only
    /// these four.
    /// </summary>
    public enum CompareResultState { ObjectsIdentical = 0, ObjectsDifferent = 1, LeftMissing = 2, RightMissing = 3 }

    public sealed class CompareResult
    {
        internal CompareResult(CompareResultElement root) => RootElement = root;

        public CompareResultElement RootElement { get; }
    }

    public sealed class CompareResultElement
    {
        internal CompareResultElement(string left, string right, CompareResultState state)
        {
            LeftName = left;
            RightName = right;
            ComparisonResult = state;
        }

        public string LeftName { get; }
        public string RightName { get; }
        public CompareResultState ComparisonResult { get; }
        public List<CompareResultElement> Elements { get; } = new List<CompareResultElement>();

        /// <summary>Compares two object trees by the names of their objects and their attributes.</summary>
        internal static CompareResultElement Compare(string name, XElement offline, XElement online)
        {
            var left = Flatten(offline);
            var right = Flatten(online);
            // Siemens.Engineering returns a nested tree of results. The result here is flat: one
            // element per path of slash-joined names of named ancestors, all directly under the
            // root. Paths are compared by the text of all attributes of the first object with that
            // path.
            var root = new CompareResultElement(name, online == null ? null : name,
                left.Keys.Union(right.Keys).All(k => left.GetValueOrDefault(k) == right.GetValueOrDefault(k)) ? CompareResultState.ObjectsIdentical : CompareResultState.ObjectsDifferent);
            foreach (var key in left.Keys.Union(right.Keys).OrderBy(k => k))
            {
                var state = !left.ContainsKey(key) ? CompareResultState.LeftMissing : !right.ContainsKey(key) ? CompareResultState.RightMissing
                    : left[key] == right[key] ? CompareResultState.ObjectsIdentical : CompareResultState.ObjectsDifferent;
                root.Elements.Add(new CompareResultElement(left.ContainsKey(key) ? key : null, right.ContainsKey(key) ? key : null, state));
            }
            return root;
        }

        private static Dictionary<string, string> Flatten(XElement element) =>
            element == null ? new Dictionary<string, string>() : element.Descendants().Where(e => e.Attribute("Name") != null)
                .GroupBy(e => string.Join("/", e.AncestorsAndSelf().Reverse().Skip(1).Where(a => a.Attribute("Name") != null).Select(a => a.Attribute("Name").Value)))
                .ToDictionary(g => g.Key, g => string.Join(";", g.First().Attributes().Select(a => a.ToString())));
    }
}
