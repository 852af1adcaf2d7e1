/*
 * Drives a PLC the way a caller would: each test opens a project in a fresh Workspace, from
 * Workspace.ProjectXml or a copy changed with string Replace, takes its PLC, calls the jobs and
 * checks results, exceptions and the files written under workspace.Dir. Tests that need the safety
 * password set it for one call through WithSafetyPassword, editor tests read what Recorded
 * captures from Trace, and exports are read back with ReadContract. Block finds a block by name
 * anywhere in the program, so most tests start from the same named objects of the base project.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DataContractSerializer = System.Runtime.Serialization.DataContractSerializer;
using System.Xml;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using Xunit;

namespace Siemens.TiaPortal.OpennessApi17.Tests
{
    /// <summary>
    /// The jobs of a PLC, reached as a caller reaches them: project, PLC, then its objects.
    /// </summary>
    public class PlcJobsTests
    {
        private const string Mode = "PN/IE";
        private const string PcInterface = "lo";
        private const string CpuAddress = "127.0.0.10";

        /// <summary>
        /// Sets SAFETY_OFFLINE_PASSWORD only for the one call and restores the previous value in
        /// finally, also when the call throws; where there was none before, setting null removes
        /// the variable again.
        /// </summary>
        private static T WithSafetyPassword<T>(string password, Func<T> call)
        {
            string old = Environment.GetEnvironmentVariable("SAFETY_OFFLINE_PASSWORD");
            Environment.SetEnvironmentVariable("SAFETY_OFFLINE_PASSWORD", password);
            try { return call(); }
            finally { Environment.SetEnvironmentVariable("SAFETY_OFFLINE_PASSWORD", old); }
        }

        /// <summary>What the host records while the action shows editors.</summary>
        private static string Recorded(Action show)
        {
            // Captures Trace output in a string: the listener is flushed and removed in finally,
            // so nothing written later reaches the writer, and the text is read only after that
            // flush.
            using var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try { show(); }
            finally { listener.Flush(); Trace.Listeners.Remove(listener); }
            return writer.ToString();
        }

        /// <summary>
        /// A null folder lists the blocks of the whole program, nested groups included; Single
        /// throws unless exactly one of them has the name.
        /// </summary>
        private static IProgramBlock Block(IPlc plc, string name) => plc.GetProgramBlocks(null).Single(b => b.GetName() == name);

        private static T ReadContract<T>(string path)
        {
            // Reads an exported file with DataContractSerializer into the contract type, so a test
            // checks the exported content through typed fields.
            using var reader = XmlReader.Create(path);
            return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }

        // 9. PLC device

        [Fact]
        public void Editors_AreRefusedWithoutUserInterfaceAndRecordedWithOne()
        {
            // Without a graphical interface both the device editor and a block editor are refused
            // with OpennessAccessException.
            using (var workspace = new Workspace())
            {
                var plc = workspace.Plc(workspace.Open());
                Assert.Equal("PLC_1", plc.GetName());
                Assert.Throws<OpennessAccessException>(() => plc.OpenDeviceEditor());
                Assert.Throws<OpennessAccessException>(() => ((IShowableEditor)Block(plc, "Main")).ShowInEditor());
            }
            using (var workspace = new Workspace())
            {
                // With the interface the same calls succeed and the shown object is written to
                // Trace, the device under its station name Station_1; only the device check
                // ignores case.
                var plc = workspace.Plc(workspace.Open(mode: PortalMode.WithGraphicalUserInterface));
                Assert.Contains("device 'Station_1'", Recorded(plc.OpenDeviceEditor), StringComparison.OrdinalIgnoreCase);
                Assert.Contains("PlcBlock 'Main'", Recorded(((IShowableEditor)Block(plc, "Main")).ShowInEditor));
            }
        }

        [Fact]
        public void DownloadGoOnlineCompareAndGoOffline_FollowTheCpuState()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            Assert.Equal("Offline", plc.GetOnlineState());
            Assert.Matches("^Success.*modules started", plc.Download(Mode, PcInterface, CpuAddress));
            Assert.Equal("Online", plc.GoOnline(Mode, PcInterface, CpuAddress));
            Assert.Equal("Online", plc.GetOnlineState());
            // Just after the download nothing differs from the CPU, so the compare is false;
            // changing FB_Motor's Source makes it true, and once offline it is false again.
            Assert.False(plc.CompareToOnline());
            Assert.True(Block(plc, "FB_Motor").SetProperty("Source", "FUNCTION_BLOCK \"FB_Motor\"\nEND_FUNCTION_BLOCK"));
            Assert.True(plc.CompareToOnline());
            plc.GoOffline();
            Assert.Equal("Offline", plc.GetOnlineState());
            Assert.False(plc.CompareToOnline());
        }

        [Fact]
        public void GoOnlineAndDownload_ReachOnlyTheCpuAddress()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // A string that is not an address is refused with an exception, while a valid address
            // with no CPU behind it gives an Error result or the NotReachable state, which
            // GetOnlineState then reports.
            Assert.Throws<OpennessAccessException>(() => plc.GoOnline(Mode, PcInterface, "no address"));
            Assert.Throws<OpennessAccessException>(() => plc.Download(Mode, PcInterface, "no address"));
            Assert.StartsWith("Error", plc.Download(Mode, PcInterface, "127.0.0.99"));
            Assert.Equal("NotReachable", plc.GoOnline(Mode, PcInterface, "127.0.0.99"));
            Assert.Equal("NotReachable", plc.GetOnlineState());
        }

        [Fact]
        public void UpdateModuleDescription_UpdatesOnceEvenWhenTheSafetyLoginFails()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // The update is done and reported as true although the safety password is wrong;
            // afterwards ModuleDescriptionUpdateAvailable reads "False", and a second call, now
            // with the right password, returns false.
            Assert.True(WithSafetyPassword("wrong", plc.UpdateModuleDescription));
            Assert.Equal("False", plc.GetProperty("ModuleDescriptionUpdateAvailable"));
            Assert.False(WithSafetyPassword("safe", plc.UpdateModuleDescription));
        }

        [Fact]
        public void CompileHardware_FailsOnAnInvalidAddress()
        {
            using (var workspace = new Workspace())
            {
                Assert.True(workspace.Plc(workspace.Open()).CompileHardware());
            }
            using (var workspace = new Workspace())
            {
                Assert.False(workspace.Plc(workspace.Open(Workspace.ProjectXml.Replace("\"127.0.0.10\"", "\"127.0.0.300\""))).CompileHardware());
            }
        }

        [Fact]
        public void CompileSoftware_IsTrueOnlyWithoutErrors()
        {
            using (var workspace = new Workspace())
            {
                var plc = workspace.Plc(workspace.Open());
                // The result hangs on the safety password: wrong gives false, right gives true and
                // leaves every block and the watch table consistent.
                Assert.False(WithSafetyPassword("wrong", plc.CompileSoftware));
                Assert.True(WithSafetyPassword("safe", plc.CompileSoftware));
                Assert.All(plc.GetProgramBlocks(null), b => Assert.True(b.IsConsistent()));
                Assert.True(plc.GetPlcWatchTables(null)[0].IsConsistent());
            }
            using (var workspace = new Workspace())
            {
                // DB_Motor is made an instance of an FB that does not exist and Watch_1 gets an
                // entry for a tag that does not exist; even with the right password compilation
                // then fails and both objects stay inconsistent.
                var plc = workspace.Plc(workspace.Open(Workspace.ProjectXml.Replace("InstanceOfName=\"FB_Motor\"", "InstanceOfName=\"FB_Missing\"")
                    .Replace("<PlcWatchTable Name=\"Watch_1\" />", "<PlcWatchTable Name=\"Watch_1\" Entries=\"Start;No_Such_Tag\" />")));
                Assert.False(WithSafetyPassword("safe", plc.CompileSoftware));
                Assert.False(Block(plc, "DB_Motor").IsConsistent());
                Assert.False(plc.GetPlcWatchTables(null)[0].IsConsistent());
            }
        }

        // 10. PLC contents

        [Fact]
        public void GetContents_ListsTheWholeTree()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // A null folder lists each kind over the whole tree in project order: Inputs lies in
            // the IO group yet follows the top-level Default, and UDT_Drive from the Drives group
            // follows UDT_Motor.
            var tables = plc.GetPlcTagTables(null);
            Assert.Equal(new[] { "Default", "Inputs" }, tables.Select(t => t.GetName()));
            Assert.Equal("Start", Assert.Single(tables[0].GetPlcTags()).GetName());
            Assert.Equal("Max", Assert.Single(tables[0].GetUserConstants()).GetName());
            Assert.Equal("RTM", Assert.Single(plc.GetSystemBlocks()).GetName());
            Assert.Equal(new[] { "UDT_Motor", "UDT_Drive" }, plc.GetUserDataTypes(null).Select(t => t.GetName()));
            Assert.Equal("Watch_1", Assert.Single(plc.GetPlcWatchTables(null)).GetName());
            Assert.Equal("Force_1", Assert.Single(plc.GetPlcForceTables()).GetName());
            Assert.Equal("Extra.scl", Assert.Single(plc.GetExternalSources(null)).GetName());
            Assert.Equal("Axis_1", Assert.Single(plc.GetTechnologyObjects(null)).GetName());
        }

        [Fact]
        public void GetContents_OfAFolderPath_ListsThatGroupAndItsSubgroups()
        {
            using var workspace = new Workspace();
            // Inserts a Pumps group holding FB_Pump before each closing PlcBlockUserGroup tag; the
            // assertions place it inside Motors.
            string nested = Workspace.ProjectXml.Replace("</PlcBlockUserGroup>",
                "<Groups><PlcBlockUserGroup Name=\"Pumps\"><Blocks><PlcBlock Name=\"FB_Pump\" /></Blocks></PlcBlockUserGroup></Groups></PlcBlockUserGroup>");
            var plc = workspace.Plc(workspace.Open(nested));
            // A folder path lists its group's own blocks first and then those of its subgroups;
            // paths start at the top level, so Pumps alone matches nothing, and an unknown folder
            // gives an empty list rather than an error.
            Assert.Equal(new[] { "FB_Motor", "DB_Motor", "FB_Pump" }, plc.GetProgramBlocks("Motors").Select(b => b.GetName()));
            Assert.Equal(new[] { "FB_Pump" }, plc.GetProgramBlocks("Motors/Pumps").Select(b => b.GetName()));
            Assert.Empty(plc.GetProgramBlocks("Pumps"));
            Assert.Equal(new[] { "Inputs" }, plc.GetPlcTagTables("IO").Select(t => t.GetName()));
            Assert.Equal(new[] { "UDT_Drive" }, plc.GetUserDataTypes("Drives").Select(t => t.GetName()));
            Assert.Empty(plc.GetPlcTagTables("Unknown"));
            Assert.Empty(plc.GetUserDataTypes("Unknown"));
            Assert.Empty(plc.GetPlcWatchTables("Unknown"));
            Assert.Empty(plc.GetExternalSources("Unknown"));
        }

        // 11. PLC imports

        [Fact]
        public void ImportBlocks_ImportsTheFolderTreeIntoGroupsAndAnInstanceAfterItsBlock()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            workspace.Write("blocks/Line/Pumps/A_Pump_DB.xml", "<PlcBlock Name='A_Pump_DB' BlockType='DB' ProgrammingLanguage='DB' InstanceOfName='Z_Pump' />");
            workspace.Write("blocks/Z_Pump.xml", "<PlcBlock Name='Z_Pump' BlockType='FB' />");
            // A_Pump_DB sorts before Z_Pump but is an instance of it, so the import has to bring
            // Z_Pump in first; Z_Pump, at the root of the folder, follows the existing top-level
            // blocks, and the DB lands in the Line/Pumps group named by its folders.
            plc.ImportBlocks(Path.Combine(workspace.Dir, "blocks"));
            Assert.Equal(new[] { "Main", "F_Main", "F_Main_DB", "Z_Pump" }, plc.GetProgramBlocks(null).Select(b => b.GetName()).Take(4));
            Assert.Equal("A_Pump_DB", Assert.Single(plc.GetProgramBlocks("Line/Pumps")).GetName());
        }

        [Fact]
        public void ImportBlocks_GeneratesSclAndDbSourcesIntoTheGroupOfTheirFolderAnInstanceAfterItsBlock()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // The .db source names FB_SclMotor on its second line, making A_Tank its instance, so
            // FB_SclMotor is generated first although A_Tank's file sorts first; after generating
            // from these files the external sources still hold only Extra.scl.
            workspace.Write("blocks/Line/A_Tank.db", "DATA_BLOCK \"A_Tank\"\n\"FB_SclMotor\"\nBEGIN\nEND_DATA_BLOCK\n");
            workspace.Write("blocks/Line/Motor.scl", "FUNCTION_BLOCK \"FB_SclMotor\"\nEND_FUNCTION_BLOCK\n");
            plc.ImportBlocks(Path.Combine(workspace.Dir, "blocks"));
            Assert.Equal(new[] { "FB_SclMotor", "A_Tank" }, plc.GetProgramBlocks("Line").Select(b => b.GetName()));
            Assert.Equal(new[] { "Extra.scl" }, plc.GetExternalSources(null).Select(s => s.GetName()));
        }

        [Fact]
        public void ImportPlcTagsAndWatchTables_ImportEveryFileOfTheFolderTreeIntoGroups()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // Tables at the folder root join the top level and tables in a subfolder join the
            // group of that name: IO keeps its Inputs table first, and Plant holds Line.
            workspace.Write("tags/Outputs.xml", "<PlcTagTable Name='Outputs'><Tags><PlcTag Name='Motor_On' LogicalAddress='%Q0.0' /></Tags></PlcTagTable>");
            workspace.Write("tags/IO/Analog.xml", "<PlcTagTable Name='Analog' />");
            workspace.Write("tags/Plant/Line.xml", "<PlcTagTable Name='Line' />");
            workspace.Write("watch/Watch_2.xml", "<PlcWatchTable Name='Watch_2' Entries='Start' />");
            workspace.Write("watch/Line/Watch_3.xml", "<PlcWatchTable Name='Watch_3' />");
            plc.ImportPlcTags(Path.Combine(workspace.Dir, "tags"));
            plc.ImportWatchTables(Path.Combine(workspace.Dir, "watch"));
            var outputs = plc.GetPlcTagTables(null).Single(t => t.GetName() == "Outputs");
            Assert.Equal("%Q0.0", Assert.Single(outputs.GetPlcTags()).GetProperty("LogicalAddress"));
            Assert.Equal(new[] { "Inputs", "Analog" }, plc.GetPlcTagTables("IO").Select(t => t.GetName()));
            Assert.Equal(new[] { "Line" }, plc.GetPlcTagTables("Plant").Select(t => t.GetName()));
            // Watch_2 is placed after Watch_1 at the top level, and Watch_3 in the group named by
            // its subfolder.
            Assert.Equal(new[] { "Watch_1", "Watch_2" }, plc.GetPlcWatchTables(null).Select(t => t.GetName()).Take(2));
            Assert.Equal(new[] { "Watch_3" }, plc.GetPlcWatchTables("Line").Select(t => t.GetName()));
        }

        [Fact]
        public void ImportDataTypes_ImportsXmlAndUdtSourcesIntoGroups()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            workspace.Write("types/UDT_Xml.xml", "<PlcType Name='UDT_Xml' />");
            workspace.Write("types/UDT_Source.udt", "TYPE \"UDT_Source\"\nEND_TYPE\n");
            workspace.Write("types/Drives/UDT_Axis.udt", "TYPE \"UDT_Axis\"\nEND_TYPE\n");
            // XML files and .udt sources are both imported, UDT_Axis after the existing UDT_Drive
            // in Drives; the first check sorts the names, so it covers only which types exist.
            plc.ImportDataTypes(Path.Combine(workspace.Dir, "types"));
            Assert.Equal(new[] { "UDT_Axis", "UDT_Drive", "UDT_Motor", "UDT_Source", "UDT_Xml" }, plc.GetUserDataTypes(null).Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "UDT_Drive", "UDT_Axis" }, plc.GetUserDataTypes("Drives").Select(t => t.GetName()));
            Assert.Equal(new[] { "Extra.scl" }, plc.GetExternalSources(null).Select(s => s.GetName()));
        }

        [Fact]
        public void ImportTechnologyObjects_ImportsTheFilesOfTheFolderOnly()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            workspace.Write("objects/Axis_2.xml", "<TechnologicalInstanceDB Name='Axis_2' TypeIdentifier='TO_PositioningAxis' />");
            workspace.Write("objects/Sub/Axis_3.xml", "<TechnologicalInstanceDB Name='Axis_3' />");
            // Only files directly in the folder are imported: Axis_3 in Sub is left out, and
            // Axis_2 keeps the TypeIdentifier from its file.
            plc.ImportTechnologyObjects(Path.Combine(workspace.Dir, "objects"));
            Assert.Equal(new[] { "Axis_1", "Axis_2" }, plc.GetTechnologyObjects(null).Select(t => t.GetName()));
            Assert.Equal("TO_PositioningAxis", plc.GetTechnologyObjects(null)[1].GetProperty("TypeIdentifier"));
        }

        [Fact]
        public void Imports_AFileOfAnotherKindInASubfolder_ThrowOpennessAccessException()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // Each folder holds, one level down, a file of a kind its import does not take, and
            // every import throws rather than skipping it; technology objects read only the folder
            // itself, so that call is given the subfolder holding the file.
            string Folder(string path) => Path.Combine(workspace.Dir, path);
            workspace.Write("type/Line/UDT_X.xml", "<PlcType Name='UDT_X' />");
            workspace.Write("table/Line/Table.xml", "<PlcTagTable Name='Table' />");
            workspace.Write("units/Unit_2/Program blocks/Line/UDT_X.xml", "<PlcType Name='UDT_X' />");
            Assert.Throws<OpennessAccessException>(() => plc.ImportBlocks(Folder("type")));
            Assert.Throws<OpennessAccessException>(() => plc.ImportPlcTags(Folder("type")));
            Assert.Throws<OpennessAccessException>(() => plc.ImportWatchTables(Folder("type")));
            Assert.Throws<OpennessAccessException>(() => plc.ImportTechnologyObjects(Folder("type/Line")));
            Assert.Throws<OpennessAccessException>(() => plc.ImportDataTypes(Folder("table")));
            // For units the stray data type file lies under Program blocks, which takes only
            // blocks.
            Assert.Throws<OpennessAccessException>(() => plc.ImportSoftwareUnits(Folder("units")));
        }

        [Fact]
        public void ImportSoftwareUnits_MakesAUnitOfEachFolderFromItsExportedConfiguration()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            string units = Path.Combine(workspace.Dir, "units");
            // The base project has exactly one unit; its configuration is exported to units/Unit_1
            // and the unit renamed, so that folder no longer names an existing unit and may be
            // imported, bringing back the Author Tester and the relation to Axis_1.
            var original = Assert.Single(plc.GetSoftwareUnits());
            original.ExportConfiguration(units);
            Assert.True(original.SetProperty("Name", "Unit_Old"));
            // Blocks come from .scl, .xml and .db files at any depth under Program blocks, and
            // .nvt files under PLC data types become named value types, not data types; Speed.nvt
            // names the namespace Drives.
            workspace.Write("units/Unit_1/Program blocks/Unit_FC.scl", "FUNCTION \"Unit_FC\"\nEND_FUNCTION\n");
            workspace.Write("units/Unit_1/Program blocks/Motion/Unit_FB.xml", "<PlcBlock Name='Unit_FB' BlockType='FB' />");
            workspace.Write("units/Unit_1/Program blocks/Motion/Data/Unit_DB.db", "DATA_BLOCK \"Unit_DB\"\nEND_DATA_BLOCK\n");
            workspace.Write("units/Unit_1/PLC tags/Unit_Table.xml", "<PlcTagTable Name='Unit_Table' />");
            workspace.Write("units/Unit_1/PLC data types/Unit_UDT.xml", "<PlcType Name='Unit_UDT' />");
            workspace.Write("units/Unit_1/PLC data types/Speed.nvt", "NAMESPACE Drives\nTYPE Speed : INT (Slow := 1);");
            workspace.Write("units/Unit_1/PLC data types/Motion/Torque.nvt", "TYPE Torque : INT (Low := 1);");
            plc.ImportSoftwareUnits(units);
            var unit = plc.GetSoftwareUnits().Single(u => u.GetName() == "Unit_1");
            Assert.Equal("Tester", unit.GetProperty("Author"));
            // Blocks are listed in the order expected from the folders, the root first, and the
            // unit ends with no external source although two of its blocks came from source files.
            Assert.Equal(new[] { "Unit_FC", "Unit_FB", "Unit_DB" }, unit.GetProgramBlocks().Select(b => b.GetName()));
            Assert.Empty(unit.GetExternalSources());
            Assert.Equal(new[] { "Unit_Table" }, unit.GetPlcTagTables().Select(t => t.GetName()));
            Assert.Equal(new[] { "Unit_UDT" }, unit.GetUserDataTypes().Select(t => t.GetName()));
            // Torque, from the Motion subfolder, is listed before Speed from the root, and its
            // file is expected in the project's src tree under UNITS/Unit_1/TYPES, keeping the
            // subfolder.
            Assert.Equal(new[] { "Torque", "Speed" }, unit.GetNamedValueTypes().Select(t => t.GetName()));
            Assert.True(File.Exists(Path.Combine(workspace.Dir, "P", "src", "PLC_1", "UNITS", "Unit_1", "TYPES", "Motion", "Torque.nvt")));
            // Exporting the imported unit again must give back the configuration that came in:
            // Author Tester and one TODB relation to Axis_1.
            unit.ExportConfiguration(Path.Combine(workspace.Dir, "again"));
            var again = ReadContract<SoftwareUnitConfiguration>(Path.Combine(workspace.Dir, "again", "Unit_1", "SoftwareUnitConfiguration.xml"));
            Assert.Equal(("Tester", "Axis_1", UnitRelationType.TODB), (again.Author, again.Relations.Single().RelatedObject, again.Relations.Single().RelationType));
        }

        [Fact]
        public void ImportSoftwareUnits_UnitRenamedByItsConfiguration_ImportsAgainIntoTheReopenedProject()
        {
            using var workspace = new Workspace();
            var project = workspace.Open();
            string units = Path.Combine(workspace.Dir, "units");
            // The folder is named Stacker but its configuration names the unit Stacker_2; it has
            // no relations and no blocks, only one named value type in a subfolder.
            workspace.Write("units/Stacker/SoftwareUnitConfiguration.xml", "<SoftwareUnitConfiguration xmlns='TestNamespace1'><Name>Stacker_2</Name><Relations /></SoftwareUnitConfiguration>");
            workspace.Write("units/Stacker/PLC data types/Motion/Euro.nvt", "TYPE Euro : INT (Cent := 1);");
            workspace.Plc(project).ImportSoftwareUnits(units);
            // Closing and reopening the saved project from P/P.ap17 and importing the same folder
            // again is expected to work and to leave one Stacker_2 unit with Euro as its only
            // named value type.
            project.Close();
            var plc = workspace.Plc(workspace.Portal.OpenProject(Path.Combine(workspace.Dir, "P", "P.ap17")));
            plc.ImportSoftwareUnits(units);
            var unit = plc.GetSoftwareUnits().Single(u => u.GetName() == "Stacker_2");
            Assert.Equal("Euro", Assert.Single(unit.GetNamedValueTypes()).GetName());
        }

        [Fact]
        public void ImportSoftwareUnits_FolderOfAnExistingUnit_ThrowsOpennessAccessException()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // An empty folder named after the existing Unit_1 is enough for the import to throw.
            Directory.CreateDirectory(Path.Combine(workspace.Dir, "units", "Unit_1"));
            Assert.Throws<OpennessAccessException>(() => plc.ImportSoftwareUnits(Path.Combine(workspace.Dir, "units")));
        }

        // 12. PLC objects

        [Fact]
        public void Export_KeepFolderStructure_PutsTheFileInItsGroupSubfolders()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            string target = Path.Combine(workspace.Dir, "export");
            Block(plc, "FB_Motor").Export(ExportFormats.SimaticML, target, ExportOptions.WithDefaults, true);
            plc.GetUserDataTypes("Drives")[0].Export(ExportFormats.SimaticML, target, ExportOptions.WithDefaults, true);
            plc.GetPlcTagTables("IO")[0].Export(ExportFormats.SimaticML, target, ExportOptions.WithDefaults, true);
            Block(plc, "Main").Export(ExportFormats.SimaticML, target, ExportOptions.WithDefaults, true);
            // Both lists are sorted ordinally, so only the set of files counts; with the folder
            // structure kept each file sits in its group's folder, and Main, which has no group,
            // sits in the target itself.
            Assert.Equal(new[] { "IO/Inputs.xml", "Main.xml", "Motors/FB_Motor.xml", "Drives/UDT_Drive.xml" }.Select(f => Path.Combine(target, f.Replace('/', Path.DirectorySeparatorChar))).OrderBy(f => f, StringComparer.Ordinal),
                Directory.GetFiles(target, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void Export_ExternalSource_WritesTheSourceOfSclBlocksAndDataTypes()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            string flat = Path.Combine(workspace.Dir, "flat"), kept = Path.Combine(workspace.Dir, "kept");
            // Each object is exported twice, flat and with folders kept; the file extension
            // follows the kind: .scl for the FB, .udt for the data type, .db for the DB.
            foreach (var (target, keep) in new[] { (flat, false), (kept, true) })
            {
                Block(plc, "FB_Motor").Export(ExportFormats.ExternalSource, target, ExportOptions.WithDefaults, keep);
                plc.GetUserDataTypes("Drives")[0].Export(ExportFormats.ExternalSource, target, ExportOptions.WithDefaults, keep);
                Block(plc, "Main").Export(ExportFormats.ExternalSource, target, ExportOptions.WithDefaults, keep);
                Block(plc, "DB_Motor").Export(ExportFormats.ExternalSource, target, ExportOptions.WithDefaults, keep);
            }
            // FB_Motor's stored text is expected exactly, with its \n line ends, while UDT_Drive
            // and DB_Motor are expected as a header, for the DB an instance line, and an END_ line
            // joined with Environment.NewLine.
            Assert.Equal("FUNCTION_BLOCK \"FB_Motor\"\n  Axis_1.Enable := TRUE;\nEND_FUNCTION_BLOCK", File.ReadAllText(Path.Combine(flat, "FB_Motor.scl")).Trim());
            Assert.Equal("TYPE \"UDT_Drive\"" + Environment.NewLine + "END_TYPE", File.ReadAllText(Path.Combine(flat, "UDT_Drive.udt")).Trim());
            Assert.Equal(string.Join(Environment.NewLine, "DATA_BLOCK \"DB_Motor\"", "\"FB_Motor\"", "END_DATA_BLOCK"), File.ReadAllText(Path.Combine(flat, "DB_Motor.db")).Trim());
            // Main's export writes no file, as the flat folder holds only the other three.
            Assert.Equal(new[] { "DB_Motor.db", "FB_Motor.scl", "UDT_Drive.udt" }, Directory.GetFiles(flat).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(File.Exists(Path.Combine(kept, "Motors", "FB_Motor.scl")));
            Assert.True(File.Exists(Path.Combine(kept, "Drives", "UDT_Drive.udt")));
        }

        [Fact]
        public void Export_ReplacesAnOlderFile()
        {
            using var workspace = new Workspace();
            var block = Block(workspace.Plc(workspace.Open()), "FB_Motor");
            string xml = workspace.Write("export/FB_Motor.xml", "old");
            string scl = workspace.Write("export/FB_Motor.scl", "old");
            // Both exports replace the "old" files already there rather than failing or keeping
            // them.
            block.Export(ExportFormats.SimaticML, Path.GetDirectoryName(xml), ExportOptions.WithDefaults, false);
            block.Export(ExportFormats.ExternalSource, Path.GetDirectoryName(xml), ExportOptions.WithDefaults, false);
            Assert.Equal("FB_Motor", (string)XElement.Load(xml).Attribute("Name"));
            Assert.StartsWith("FUNCTION_BLOCK", File.ReadAllText(scl));
        }

        [Fact]
        public void Export_RejectsAnUndefinedExportOption()
        {
            using var workspace = new Workspace();
            var block = Block(workspace.Plc(workspace.Open()), "FB_Motor");
            string target = Path.Combine(workspace.Dir, "export");
            // The undefined option value 7 makes the export throw before it writes, so no file
            // appears.
            Assert.Throws<ArgumentOutOfRangeException>(() => block.Export(ExportFormats.SimaticML, target, (ExportOptions)7, false));
            Assert.False(File.Exists(Path.Combine(target, "FB_Motor.xml")));
        }

        [Fact]
        public void Delete_RemovesTheObjectButNotAForceTable()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // Deleting DB_Motor and the only watch table removes them, while deleting a force
            // table throws NotSupportedException and leaves it in place.
            Block(plc, "DB_Motor").Delete();
            plc.GetPlcWatchTables(null)[0].Delete();
            Assert.Equal(new[] { "FB_Motor" }, plc.GetProgramBlocks("Motors").Select(b => b.GetName()));
            Assert.Empty(plc.GetPlcWatchTables(null));
            Assert.Throws<NotSupportedException>(() => plc.GetPlcForceTables()[0].Delete());
            Assert.Single(plc.GetPlcForceTables());
        }

        [Fact]
        public void Properties_AreReadAndWrittenButNotUnknownOnes()
        {
            using var workspace = new Workspace();
            var block = Block(workspace.Plc(workspace.Open()), "FB_Motor");
            // A property set as a number reads back as the string "7"; an unknown name makes
            // SetProperty return false but GetProperty throw.
            Assert.True(block.SetProperty("Number", 7));
            Assert.Equal("7", block.GetProperty("Number"));
            Assert.Contains("Number", block.GetProperties());
            Assert.False(block.SetProperty("Unknown", 1));
            Assert.Throws<OpennessAccessException>(() => block.GetProperty("Unknown"));
        }

        [Fact]
        public void Compile_MakesTheObjectConsistent()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            var block = Block(plc, "FB_Motor");
            var type = plc.GetUserDataTypes(null)[0];
            var technologyObject = plc.GetTechnologyObjects(null)[0];
            // Block, data type and technology object all start inconsistent, and compiling each
            // one alone makes it consistent.
            Assert.False(block.IsConsistent() || type.IsConsistent() || technologyObject.IsConsistent());
            block.Compile();
            type.Compile();
            technologyObject.Compile();
            Assert.True(block.IsConsistent() && type.IsConsistent() && technologyObject.IsConsistent());
        }

        [Fact]
        public void TechnologyObject_ExportCrossReferences_NamesTheBlocksThatUseIt()
        {
            using var workspace = new Workspace();
            var axis = workspace.Plc(workspace.Open()).GetTechnologyObjects(null)[0];
            string all = Path.Combine(workspace.Dir, "all"), unused = Path.Combine(workspace.Dir, "unused");
            // AllObjects lists Axis_1 as a source with the two blocks that use it, one of them
            // UnitBlock; UnusedObjects lists no sources since Axis_1 is used. Each file is named
            // after the object with _XRef.xml.
            axis.ExportCrossReferences(all, CrossReferenceFilter.AllObjects);
            axis.ExportCrossReferences(unused, CrossReferenceFilter.UnusedObjects);
            var source = Assert.Single(ReadContract<CrossReferences>(Path.Combine(all, "Axis_1_XRef.xml")).Sources);
            Assert.Equal("Axis_1", source.Name);
            Assert.Equal(new[] { "FB_Motor", "UnitBlock" }, source.References.Select(r => r.Name).OrderBy(n => n));
            Assert.Empty(ReadContract<CrossReferences>(Path.Combine(unused, "Axis_1_XRef.xml")).Sources);
        }

        [Fact]
        public void GuidGetter_GivesTheLibraryTypeAndVersionOfALinkedBlockElseNull()
        {
            const string typeGuid = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0", versionGuid = "aaaaaaaa-2222-3333-4444-555555555555";
            string library = $"<ProjectLibrary Name=\"Project library\"><LibraryTypeSystemFolder Name=\"Types\"><Types><LibraryType Name=\"FB_Lib\" Guid=\"{typeGuid}\">"
                + $"<Versions><LibraryTypeVersion Name=\"1.0.0\" Guid=\"{versionGuid}\" /></Versions></LibraryType></Types></LibraryTypeSystemFolder></ProjectLibrary>";
            // The library goes in before the TestSuiteService element and F_Main is linked to its
            // version by the upper-cased guid, while the library holds lower-case guids; the
            // getter is expected to match them regardless of case and to return upper case.
            string xml = Workspace.ProjectXml.Replace("<TestSuiteService>", library + "<TestSuiteService>")
                .Replace("<PlcBlock Name=\"F_Main\" BlockType=\"FB\" />", $"<PlcBlock Name=\"F_Main\" BlockType=\"FB\" LibraryTypeVersionGuid=\"{versionGuid.ToUpperInvariant()}\" />");
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open(xml));
            var linked = (IGuidGetter)Block(plc, "F_Main");
            Assert.Equal(typeGuid.ToUpperInvariant(), linked.GetTypeGuid());
            Assert.Equal(versionGuid.ToUpperInvariant(), linked.GetTypeVersionGuid());
            // A block with no library link gives null for both guids.
            var unlinked = (IGuidGetter)Block(plc, "Main");
            Assert.Null(unlinked.GetTypeGuid());
            Assert.Null(unlinked.GetTypeVersionGuid());
        }

        [Fact]
        public void ExternalSource_BlockGen_MakesTheBlocksOfTheSource()
        {
            using var workspace = new Workspace();
            var plc = workspace.Plc(workspace.Open());
            // Generating from Extra.scl makes FC_Extra, which reads back as an FC in SCL.
            Assert.Single(plc.GetExternalSources(null)).BlockGen();
            var generated = Block(plc, "FC_Extra");
            Assert.Equal("FC", generated.GetProperty("BlockType"));
            Assert.Equal("SCL", generated.GetProperty("ProgrammingLanguage"));
        }

        // 13. Software units

        [Fact]
        public void SoftwareUnit_ListsItsBlocksAndCompiles()
        {
            using var workspace = new Workspace();
            var unit = Assert.Single(workspace.Plc(workspace.Open()).GetSoftwareUnits());
            // The unit holds one block, inconsistent at first; compiling the unit makes it
            // consistent.
            var block = Assert.Single(unit.GetProgramBlocks());
            Assert.False(block.IsConsistent());
            unit.Compile();
            Assert.True(block.IsConsistent());
        }

        [Fact]
        public void SoftwareUnit_ExportsItsConfigurationAndCrossReferences()
        {
            using var workspace = new Workspace();
            // Appends UnitType to the Source attribute whose value is Axis_1, after which the
            // unit's cross references with ObjectsWithReferences list UnitType as their only
            // source, used by UnitBlock.
            var plc = workspace.Plc(workspace.Open(Workspace.ProjectXml.Replace("Source=\"Axis_1\"", "Source=\"Axis_1 UnitType\"")));
            var unit = plc.GetSoftwareUnits()[0];
            unit.ExportConfiguration(workspace.Dir);
            var configuration = ReadContract<SoftwareUnitConfiguration>(Path.Combine(workspace.Dir, "Unit_1", "SoftwareUnitConfiguration.xml"));
            // The configuration goes to a folder named after the unit and carries its name,
            // namespace preset Line, author and the TODB relation to Axis_1.
            Assert.Equal(("Unit_1", "Line", "Tester"), (configuration.Name, configuration.NamespacePreset, configuration.Author));
            var relation = Assert.Single(configuration.Relations);
            Assert.Equal(("Axis_1", UnitRelationType.TODB), (relation.RelatedObject, relation.RelationType));
            unit.ExportCrossReferences(workspace.Dir, CrossReferenceFilter.ObjectsWithReferences);
            var source = Assert.Single(ReadContract<CrossReferences>(Path.Combine(workspace.Dir, "Unit_1_XRef.xml")).Sources);
            Assert.Equal("UnitType", source.Name);
            Assert.Equal("UnitBlock", Assert.Single(source.References).Name);
        }

        [Fact]
        public void NamedValueType_GivesNameAndNamespaceAndExportsWithAndWithoutFolders()
        {
            using var workspace = new Workspace();
            var unit = workspace.Plc(workspace.Open()).GetSoftwareUnits()[0];
            // The .nvt files are written straight into the unit's folder of the project tree; a
            // file without a NAMESPACE line gives an empty namespace.
            workspace.Write("P/src/PLC_1/UNITS/Unit_1/TYPES/Speed.nvt", "NAMESPACE Drives\nTYPE Speed : INT (Slow := 1);");
            workspace.Write("P/src/PLC_1/UNITS/Unit_1/TYPES/Motion/Torque.nvt", "TYPE Torque : INT (Low := 1);");
            var types = unit.GetNamedValueTypes();
            Assert.Equal(new[] { ("Torque", ""), ("Speed", "Drives") }, types.Select(t => (t.GetName(), t.GetNamespace())));
            string flat = workspace.Write("flat/Torque.nvt", "old");
            // Exporting without folders overwrites the old flat file with the type's text
            // unchanged; with folders Torque goes into Motion and Speed, from the root, into the
            // target itself.
            types[0].Export(Path.GetDirectoryName(flat), false);
            types[0].Export(Path.Combine(workspace.Dir, "kept"), true);
            types[1].Export(Path.Combine(workspace.Dir, "kept"), true);
            Assert.Equal("TYPE Torque : INT (Low := 1);", File.ReadAllText(flat));
            Assert.True(File.Exists(Path.Combine(workspace.Dir, "kept", "Motion", "Torque.nvt")));
            Assert.True(File.Exists(Path.Combine(workspace.Dir, "kept", "Speed.nvt")));
        }
    }
}
