/*
 * xUnit tests that drive an opened project through saving, archiving, transactions, CAx exchange,
 * editors, generators, hardware upgrades, user management, safety, HMI and in-project tests, and
 * check results on disk, in the trace output or in returned values. Each test creates its own
 * Workspace in a using statement, opens a project from it and works only inside workspace.Dir. The
 * private helpers at the top read the first PLC's block names, delete a block by name, set an
 * environment variable for the length of one action, and capture trace text. Tests touching
 * process-wide state (environment variables, trace listeners, UMAC credentials) undo it in finally
 * blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using Xunit;

namespace Siemens.TiaPortal.OpennessApi17.Tests;

public class ProjectJobsTests
{
    /// <summary>
    /// Name of the environment variable read during UpgradeHardware; the upgrade test sets it to a
    /// failing value, then a passing one, through WithVariable.
    /// </summary>
    private const string SafetyPasswordVariable = "SAFETY_OFFLINE_PASSWORD";

    /// <summary>
    /// File name that ExportConfig writes inside the target folder and that the safety tests read
    /// back to compare two exports.
    /// </summary>
    private const string ConfigurationFile = "SafetyAdministrationConfiguration.xml";

    /// <summary>
    /// Lists the block names of the first PLC only, passing null to GetProgramBlocks; callers
    /// compare against this array, so its order matters in Assert.Equal.
    /// </summary>
    private static string[] BlockNames(IProject project) =>
        project.GetPlcs()[0].GetProgramBlocks(null).Select(b => b.GetName()).ToArray();

    /// <summary>
    /// Single throws unless exactly one block in the first PLC has this name, so a test that
    /// deletes the same name twice fails at the second delete.
    /// </summary>
    private static void DeleteBlock(IProject project, string name) =>
        project.GetPlcs()[0].GetProgramBlocks(null).Single(b => b.GetName() == name).Delete();

    /// <summary>
    /// Sets a process environment variable, runs the action, then removes the variable even when
    /// the action throws, so later tests never see it.
    /// </summary>
    private static void WithVariable(string name, string value, Action action)
    {
        Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, null); }
    }

    /// <summary>What the host shows while the action runs, as its trace records it.</summary>
    private static string Shown(Action action)
    {
        // Captures everything written through System.Diagnostics.Trace while the action runs; the
        // listener is registered on the global Trace.Listeners and removed in finally, so an
        // exception from the action propagates without leaving the listener behind.
        using var writer = new StringWriter();
        using var listener = new TextWriterTraceListener(writer);
        Trace.Listeners.Add(listener);
        try { action(); }
        finally { Trace.Listeners.Remove(listener); }
        // Flushing after removal still pushes buffered text into the StringWriter, because the
        // listener itself is not yet disposed.
        listener.Flush();
        return writer.ToString();
    }

    /// <summary>
    /// Reads an attribute of the root element only; returns null when the attribute is missing
    /// rather than throwing.
    /// </summary>
    private static string Attribute(string file, string name) => XElement.Load(file).Attribute(name)?.Value;

    /// <summary>
    /// Path where the workspace's project lives, folder P with file P.ap17; Save, Delete and the
    /// reopen tests all rely on this layout.
    /// </summary>
    private static string ProjectFile(Workspace workspace) => Path.Combine(workspace.Dir, "P", "P.ap17");

    // 6. Project file work

    [Fact]
    public void SaveKeepsTheChangesForTheNextOpeningAfterClose()
    {
        // Deleting Main and saving must survive Close: after Close the portal reports no project,
        // and reopening from disk shows the four remaining blocks in that order.
        using var workspace = new Workspace();
        var project = workspace.Open();
        DeleteBlock(project, "Main");
        project.Save();
        project.Close();
        Assert.Null(workspace.Portal.GetProject());

        var reopened = workspace.Portal.OpenProject(ProjectFile(workspace));
        Assert.Equal(new[] { "F_Main", "F_Main_DB", "FB_Motor", "DB_Motor" }, BlockNames(reopened));
    }

    [Fact]
    public void SaveAsAndArchiveWriteTheProjectUnderTheGivenNames()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        DeleteBlock(project, "Main");

        // SaveAs returns the full path of the new project file, here Dir/Q/Q.ap17, and the file
        // text no longer contains the quoted name of the deleted block.
        string saved = project.SaveAs(workspace.Dir, "Q");
        Assert.Equal(Path.Combine(workspace.Dir, "Q", "Q.ap17"), saved);
        Assert.DoesNotContain("\"Main\"", File.ReadAllText(saved));

        // The archive is taken after SaveAs, and its entry Q/Q.ap17 shows it packs the project
        // under the new name; the zip handle is disposed by using.
        using var zip = ZipFile.OpenRead(project.Archive(workspace.Dir, "Line1", false));
        Assert.Contains(zip.Entries, e => e.FullName == "Q/Q.ap17");
    }

    [Fact]
    public void DeleteRemovesTheProjectFolder()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // Delete removes the whole project folder and also leaves the portal with no current
        // project.
        project.Delete();
        Assert.False(Directory.Exists(Path.Combine(workspace.Dir, "P")));
        Assert.Null(workspace.Portal.GetProject());
    }

    [Fact]
    public void RollbackRestoresTheProjectAndCommitKeepsTheChange()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // EndTransaction(true) undoes everything since StartTransaction, so Main reappears;
        // EndTransaction(false) keeps the deletion. Null texts for StartTransaction are accepted.
        project.StartTransaction("Delete Main", "Deleting");
        project.UpdateTransaction("Still deleting");
        DeleteBlock(project, "Main");
        Assert.DoesNotContain("Main", BlockNames(project));
        project.EndTransaction(true);
        Assert.Contains("Main", BlockNames(project));

        project.StartTransaction(null, null);
        DeleteBlock(project, "Main");
        project.EndTransaction(false);
        Assert.DoesNotContain("Main", BlockNames(project));
    }

    [Fact]
    public void TransactionsIgnoreASecondStartAndAnEndWithoutStart()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // Ending or updating when no transaction runs must not throw. The second StartTransaction
        // is ignored, so both deletions belong to the first transaction and a single rollback
        // restores both blocks.
        project.EndTransaction(true);
        project.UpdateTransaction("Nothing running");
        project.StartTransaction("First", "First");
        DeleteBlock(project, "Main");
        project.StartTransaction("Second", "Second");
        DeleteBlock(project, "F_Main");
        project.EndTransaction(true);
        Assert.Contains("Main", BlockNames(project));
        Assert.Contains("F_Main", BlockNames(project));
    }

    [Fact]
    public void ArchiveChecksNamesPathsAndExistingFiles()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // Archive names may be at most 88 characters: 89 throws with ParamName archiveName, 88
        // produces an existing file.
        Assert.Equal("archiveName", Assert.Throws<ArgumentOutOfRangeException>(() => project.Archive(workspace.Dir, new string('a', 89), false)).ParamName);
        Assert.True(File.Exists(project.Archive(workspace.Dir, new string('a', 88), false)));

        // The directory and the name together may be 251 characters long.
        string longDirectory = Path.Combine(workspace.Dir, new string('d', 248 - workspace.Dir.Length));
        // The length check comes before the existence check: the directory does not exist yet, but
        // the error is still ArgumentOutOfRangeException rather than DirectoryNotFoundException.
        Assert.Equal("targetDirectoryPath", Assert.Throws<ArgumentOutOfRangeException>(() => project.Archive(longDirectory, "AB", false)).ParamName);
        Assert.Throws<DirectoryNotFoundException>(() => project.Archive(longDirectory, "A", false));
        Directory.CreateDirectory(longDirectory);
        Assert.True(File.Exists(project.Archive(longDirectory, "A", false)));

        // Name P is refused with InvalidOperationException, and so is a second archive named Line1
        // without the overwrite flag; passing true replaces it and returns Dir/Line1.zap17.
        Assert.Throws<InvalidOperationException>(() => project.Archive(workspace.Dir, "P", false));
        project.Archive(workspace.Dir, "Line1", false);
        Assert.Throws<InvalidOperationException>(() => project.Archive(workspace.Dir, "Line1", false));
        Assert.Equal(Path.Combine(workspace.Dir, "Line1.zap17"), project.Archive(workspace.Dir, "Line1", true));
    }

    [Fact]
    public void SaveAsChecksNamesPathsAndExistingProjects()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // Project names may be at most 94 characters: 95 fails on projectName, while 94 passes
        // that check and then fails the combined-length check on targetDirectoryPath.
        Assert.Equal("projectName", Assert.Throws<ArgumentOutOfRangeException>(() => project.SaveAs(workspace.Dir, new string('q', 95))).ParamName);
        Assert.Equal("targetDirectoryPath", Assert.Throws<ArgumentOutOfRangeException>(() => project.SaveAs(workspace.Dir, new string('q', 94))).ParamName);
        Assert.Throws<DirectoryNotFoundException>(() => project.SaveAs(Path.Combine(workspace.Dir, "missing"), "Q"));
        // SaveAs onto the existing project folder P throws InvalidOperationException instead of
        // overwriting it.
        Assert.Throws<InvalidOperationException>(() => project.SaveAs(workspace.Dir, "P"));

        // The directory and the name together may be 143 characters long.
        int nameLength = 143 - workspace.Dir.Length - 1;
        Assert.Equal("targetDirectoryPath", Assert.Throws<ArgumentOutOfRangeException>(() => project.SaveAs(workspace.Dir, new string('q', nameLength + 1))).ParamName);
        string saved = project.SaveAs(workspace.Dir, new string('q', nameLength));
        Assert.True(File.Exists(saved));
    }

    // 7. Project tools

    [Fact]
    public void ExportCaxDataWritesTheDevicesAndImportCaxDataAddsNewOnes()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        string aml = Path.Combine(workspace.Dir, "plant.aml");
        // ExportCaxData returns true, writes an AML file naming the station, and writes one log
        // line per exported device in the order shown.
        Assert.True(project.ExportCaxData(aml, Path.Combine(workspace.Dir, "export.log")));
        Assert.Contains("Station_1", File.ReadAllText(aml));
        Assert.Equal(new[] { "Exported device 'Station_1'.", "Exported device 'HMI_1'." }, File.ReadAllLines(Path.Combine(workspace.Dir, "export.log")));

        // The import file carries a new device with a PLC and a device whose name already exists
        // in the project; only the new one adds a PLC, the existing one is logged as retained.
        string import = workspace.Write("import.aml", @"<CAEXFile><InstanceHierarchy Name=""Plant""><Device Name=""Station_2""><DeviceItems>
<DeviceItem Name=""PLC_2"" Classification=""CPU""><PlcSoftware Name=""PLC_2"" /></DeviceItem></DeviceItems></Device><Device Name=""HMI_1"" /></InstanceHierarchy></CAEXFile>");
        string log = Path.Combine(workspace.Dir, "import.log");
        Assert.True(project.ImportCaxData(import, log));
        Assert.Equal(new[] { "PLC_1", "PLC_2" }, project.GetPlcs().Select(p => p.GetName()));
        Assert.Equal(new[] { "Imported device 'Station_2'.", "Retained device 'HMI_1'." }, File.ReadAllLines(log));
    }

    [Fact]
    public void CaxDataFilesAreChecked()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        string aml = workspace.Write("old.aml", "<CAEXFile />");
        string log = workspace.Write("old.log", "");
        string newLog = Path.Combine(workspace.Dir, "new.log");
        string newAml = Path.Combine(workspace.Dir, "new.aml");

        // Export rules checked in order: null AML path throws ArgumentNullException, an existing
        // AML or log file throws InvalidOperationException instead of being overwritten, and a
        // non-.aml data file or non-.log log file throws NotSupportedException.
        Assert.Throws<ArgumentNullException>(() => project.ExportCaxData(null, newLog));
        Assert.Throws<InvalidOperationException>(() => project.ExportCaxData(aml, newLog));
        Assert.Throws<NotSupportedException>(() => project.ExportCaxData(Path.Combine(workspace.Dir, "new.xml"), newLog));
        Assert.Throws<InvalidOperationException>(() => project.ExportCaxData(newAml, log));
        Assert.Throws<NotSupportedException>(() => project.ExportCaxData(newAml, Path.Combine(workspace.Dir, "new.txt")));

        // Import mirrors these rules except that the AML file must exist: a missing one throws
        // FileNotFoundException, while the log file must still be new.
        Assert.Throws<FileNotFoundException>(() => project.ImportCaxData(newAml, newLog));
        Assert.Throws<NotSupportedException>(() => project.ImportCaxData(workspace.Write("old.xml", "<CAEXFile />"), newLog));
        Assert.Throws<InvalidOperationException>(() => project.ImportCaxData(aml, log));
        Assert.Throws<NotSupportedException>(() => project.ImportCaxData(aml, Path.Combine(workspace.Dir, "new.txt")));
    }

    [Fact]
    public void EditorsAndFingerprintsNeedTheUserInterface()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // Without the user interface the topology and network editors write nothing to the trace
        // and do not throw, whereas fingerprints and the HMI device editor throw
        // OpennessAccessException.
        Assert.Empty(Shown(() => { project.OpenTopologyEditor(); project.OpenNetworkEditor(); }));
        Assert.Throws<OpennessAccessException>(() => workspace.Portal.ShowOnlineFingerPrints("accessible_nodes", "PN/IE", "192.168.0.1"));
        Assert.Throws<OpennessAccessException>(() => project.GetHmis()[0].OpenDeviceEditor());
    }

    [Fact]
    public void EditorsAndFingerprintsAreShownWithTheUserInterface()
    {
        using var workspace = new Workspace();
        // With PortalMode.WithGraphicalUserInterface each call leaves a trace line naming the
        // view, the project or device, and the fingerprint options passed.
        var project = workspace.Open(mode: PortalMode.WithGraphicalUserInterface);
        string shown = Shown(() =>
        {
            project.OpenTopologyEditor();
            project.OpenNetworkEditor();
            workspace.Portal.ShowOnlineFingerPrints("conflicting_nodes", "PN/IE", "192.168.0.1");
            project.GetHmis()[0].OpenDeviceEditor();
        });
        Assert.Contains("Topology view of project 'P'", shown);
        Assert.Contains("Network view of project 'P'", shown);
        Assert.Contains("online fingerprints (conflicting_nodes) of 192.168.0.1 over PN/IE", shown);
        Assert.Contains("Device view of device 'HMI_1'", shown);
    }

    /// <summary>
    /// Writes two HTML files, one in a subfolder, and returns the project XML with web server
    /// attributes added right after the ModuleDescriptionUpdateAvailable attribute; if that exact
    /// text were absent, Replace would change nothing. The HTML folder and default page are
    /// absolute paths under the workspace.
    /// </summary>
    private static string WebServerProject(Workspace workspace, bool active)
    {
        string html = Path.Combine(workspace.Dir, "html");
        workspace.Write(Path.Combine("html", "index.html"), "<html />");
        workspace.Write(Path.Combine("html", "sub", "page.html"), "<html />");
        return Workspace.ProjectXml.Replace(@"ModuleDescriptionUpdateAvailable=""true""",
            $@"ModuleDescriptionUpdateAvailable=""true"" WebserverActivate=""{(active ? "true" : "false")}"" WebserverHTMLDirectory=""{html}""
               WebserverDefaultHTMLPage=""{Path.Combine(html, "index.html")}"" WebserverApplicationName=""WebApp""");
    }

    [Fact]
    public void WebBlockGenerateMakesTheDataBlockOfTheApplication()
    {
        using var workspace = new Workspace();
        var project = workspace.Open(WebServerProject(workspace, true));
        // Generating twice, with a file added between the calls, must leave exactly one WebApp
        // block whose Source lists all three files relative to the HTML folder, in sorted order
        // and separated by semicolons.
        project.WebBlockGenerate();
        workspace.Write(Path.Combine("html", "about.html"), "<html />");
        project.WebBlockGenerate();
        var block = Assert.Single(project.GetPlcs()[0].GetProgramBlocks(null), b => b.GetName() == "WebApp");
        Assert.Equal("about.html;index.html;" + Path.Combine("sub", "page.html"), block.GetProperty("Source"));
    }

    [Fact]
    public void WebBlockGenerateSkipsAnInactiveWebServer()
    {
        using var workspace = new Workspace();
        var project = workspace.Open(WebServerProject(workspace, false));
        // With WebserverActivate false no WebApp block is created.
        project.WebBlockGenerate();
        Assert.DoesNotContain("WebApp", BlockNames(project));
    }

    [Fact]
    public void SiVArcFunctionGenerateGivesTheHmiAScreenPerPlcBlock()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // The generated HMI screens appear only in the saved project file, so Save runs before the
        // XML is read; each screen is named after the PLC and block, and Source holds the quoted
        // PLC and block names.
        project.SiVArcFunctionGenerate();
        project.Save();
        var screens = XElement.Load(ProjectFile(workspace)).Descendants("HmiScreen").ToList();
        Assert.Contains(screens, s => (string)s.Attribute("Name") == "PLC_1_Main" && (string)s.Attribute("Source") == "\"PLC_1\".\"Main\"");
        Assert.Contains(screens, s => (string)s.Attribute("Name") == "PLC_1_DB_Motor");
    }

    [Fact]
    public void UpgradeHardwareNeedsTheSafetyLogonAndMovesToTheNewestTypeOrFirmware()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        string PlcType() => project.GetPlcs()[0].GetProperty("TypeIdentifier");
        string HmiType() => project.GetHmis()[0].GetProperty("TypeIdentifier");
        // A failing value in the variable makes the upgrade throw and leaves both PLC and HMI
        // types unchanged, so nothing is partly upgraded.
        Assert.Throws<OpennessAccessException>(() => WithVariable(SafetyPasswordVariable, "wrong", () => project.UpgradeHardware(true)));
        Assert.Equal("OrderNumber:6ES7 516-3FN02-0AB0/V2.9", PlcType());
        Assert.Equal("OrderNumber:6AV2 124-0GC01-0AX0/V16.0", HmiType());
        WithVariable(SafetyPasswordVariable, "safe", () =>
        {
            // UpgradeHardware(false) raises only the firmware part of the type identifiers;
            // UpgradeHardware(true) then also moves the PLC to a different order number with newer
            // firmware.
            project.UpgradeHardware(false);
            Assert.Equal("OrderNumber:6ES7 516-3FN02-0AB0/V3.0", PlcType());
            Assert.Equal("OrderNumber:6AV2 124-0GC01-0AX0/V17.0", HmiType());
            project.UpgradeHardware(true);
            Assert.Equal("OrderNumber:6ES7 516-3FN03-0AB0/V3.1", PlcType());
        });
    }

    [Fact]
    public void UpdateModuleDescriptionAndSetSimulationSupportChangeTheProject()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        project.UpdateModuleDescription();
        // Properties come back as strings, so booleans compare as "False" and "True".
        Assert.Equal("False", project.GetPlcs()[0].GetProperty("ModuleDescriptionUpdateAvailable"));
        project.SetSimulationSupport(true);
        Assert.Equal("True", project.GetProperty("IsSimulationDuringBlockCompilationEnabled"));
    }

    // 8. User management

    private static string WriteUserConfiguration(Workspace workspace)
    {
        // Builds a configuration with one custom role granting an engineering right and a device
        // right on PLC_1, plus a project user with a password, a UMC group and a UMC user, all
        // holding that role; it is serialized to umac.json and the path is returned.
        var configuration = new UmcUmacConfiguration();
        var role = new ImportConfigDefinition.CustomRoleDefinition();
        role.EngineeringFunctionRights.Add("ReadProject");
        role.DeviceFunctionRights.PLCs["PLC_1"] = new ImportConfigDefinition.UmacDeviceFunctionRights();
        role.DeviceFunctionRights.PLCs["PLC_1"].AssignedDeviceFunctionRights.Add("Download");
        configuration.ImportConfig.CustomRoles["Operator"] = role;
        configuration.ImportConfig.ProjectUsers["alice"] = new ImportConfigDefinition.ProjectUserDefinition { Password = "pw1", Roles = { "Operator" } };
        configuration.ImportConfig.UmcUserGroups["Team"] = new ImportConfigDefinition.UmcUserGroupDefinition { Roles = { "Operator" } };
        configuration.ImportConfig.UmcUsers["bob"] = new ImportConfigDefinition.UmcUserDefinition { Roles = { "Operator" } };
        return workspace.Write("umac.json", JsonSerializer.Serialize(configuration));
    }

    [Fact]
    public void ExportUmacUmcConfigGivesBackWhatWasImported()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        // An unencrypted file imports with neither a secret nor a variable name.
        Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(WriteUserConfiguration(workspace), null, null));
        string export = Path.Combine(workspace.Dir, "out", "umac.json");
        // The export target folder out does not exist beforehand, so ExportUmacUmcConfig creates
        // it.
        project.ExportUmacUmcConfig(export);

        var exported = JsonSerializer.Deserialize<UmcUmacConfiguration>(File.ReadAllText(export)).ImportConfig;
        var role = exported.CustomRoles["Operator"];
        Assert.Equal(new[] { "ReadProject" }, role.EngineeringFunctionRights);
        Assert.Equal(new[] { "Download" }, role.DeviceFunctionRights.PLCs["PLC_1"].AssignedDeviceFunctionRights);
        Assert.Equal(new[] { "Operator" }, exported.ProjectUsers["alice"].Roles);
        // Roles and rights round-trip, but the project user's password is not written back out.
        Assert.Null(exported.ProjectUsers["alice"].Password);
        Assert.Equal(new[] { "Operator" }, exported.UmcUserGroups["Team"].Roles);
        Assert.Equal(new[] { "Operator" }, exported.UmcUsers["bob"].Roles);

        var replace = new UmcUmacConfiguration();
        // With DeleteProjectUsersBeforeImporting set, the earlier project user is removed and only
        // the one from this file remains; its role still resolves because the custom role from the
        // first import stays.
        replace.GeneralSettings.DeleteProjectUsersBeforeImporting = true;
        replace.ImportConfig.ProjectUsers["dave"] = new ImportConfigDefinition.ProjectUserDefinition { Password = "Dave#1", Roles = { "Operator" } };
        Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(workspace.Write("replace.json", JsonSerializer.Serialize(replace)), null, null));
        project.ExportUmacUmcConfig(export);
        Assert.Equal(new[] { "dave" }, JsonSerializer.Deserialize<UmcUmacConfiguration>(File.ReadAllText(export)).ImportConfig.ProjectUsers.Keys);
    }

    [Fact]
    public void EncryptedConfigurationImportsOnlyWithItsSecret()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        string file = WriteUserConfiguration(workspace);
        WithVariable("UMAC_TEST_SECRET", "s3cret", () =>
        {
            // Encryption rewrites the file in place: it stores a Base64 hash of 32 bytes in
            // CryptoInfo.HashedSecret and replaces the plain password.
            string hash = project.EncryptUmacUmcConfig(file, null, "UMAC_TEST_SECRET");
            var encrypted = JsonSerializer.Deserialize<UmcUmacConfiguration>(File.ReadAllText(file));
            Assert.Equal(32, Convert.FromBase64String(hash).Length);
            Assert.Equal(hash, encrypted.CryptoInfo.HashedSecret);
            Assert.NotEqual("pw1", encrypted.ImportConfig.ProjectUsers["alice"].Password);

            // Import of the encrypted file fails with a wrong secret, with no secret, with both a
            // secret and a variable name, or with an unset variable; exactly one matching source,
            // the variable or the literal secret, succeeds, and importing again is allowed.
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(file, "other", null));
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(file, null, null));
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(file, "s3cret", "UMAC_TEST_SECRET"));
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(file, null, "UMAC_TEST_UNSET"));
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(file, null, "UMAC_TEST_SECRET"));
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(file, "s3cret", null));
        });
    }

    [Fact]
    public void EncryptAndImportCheckTheSecretAndTheFile()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        string file = WriteUserConfiguration(workspace);
        string missing = Path.Combine(workspace.Dir, "missing.json");
        // With no secret source, encryption throws OpennessAccessException even for a missing
        // file, so the secret is checked before the file; an unset variable name throws the same
        // even when a literal secret is also given.
        Assert.Throws<OpennessAccessException>(() => project.EncryptUmacUmcConfig(missing, null, null));
        Assert.Throws<OpennessAccessException>(() => project.EncryptUmacUmcConfig(file, null, "UMAC_TEST_UNSET"));
        Assert.Throws<OpennessAccessException>(() => project.EncryptUmacUmcConfig(file, "s3cret", "UMAC_TEST_UNSET"));
        // Only with a usable secret does the missing file surface as FileNotFoundException, while
        // import reports the missing file as ReturnCode.Error instead of throwing.
        Assert.Throws<FileNotFoundException>(() => project.EncryptUmacUmcConfig(missing, "s3cret", null));
        Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(missing, null, null));
    }

    [Fact]
    public void ProjectWithImportedUsersOpensOnlyForOneOfThem()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(WriteUserConfiguration(workspace), null, null));
        project.Save();
        project.Close();
        string path = ProjectFile(workspace);
        try
        {
            // After the imported users are saved, opening needs valid credentials: a project user
            // with a wrong password is refused, the UMC user opens in global mode without a
            // password, and the project user with the imported password opens.
            workspace.Global.SetUmacCredentials("alice", "wrong", UmacUserMode.Project);
            Assert.Throws<OpennessAccessException>(() => workspace.Portal.OpenProject(path));
            workspace.Global.SetUmacCredentials("bob", null, UmacUserMode.Global);
            workspace.Portal.OpenProject(path).Close();
            workspace.Global.SetUmacCredentials("alice", "pw1", UmacUserMode.Project);
            Assert.Equal("PLC_1", workspace.Portal.OpenProject(path).GetPlcs()[0].GetName());
        }
        finally
        {
            // Credentials are cleared whether or not the assertions pass, so later openings in
            // this portal start without a user.
            workspace.Global.SetUmacCredentials(null, null, UmacUserMode.Project);
        }
    }

    // 14. Safety

    [Fact]
    public void SafetyConfigurationRoundTripsIntoAnotherProject()
    {
        using var workspace = new Workspace();
        // Adds safety settings with manual block number ranges by inserting them before the
        // runtime groups element, so the export carries more than the defaults.
        var source = workspace.Open(Workspace.ProjectXml.Replace("<RuntimeGroups>",
            @"<SafetySettings ActivationOfFChangeHistory=""true""><SafetyBlockNumbers ManagementMode=""Manually"" FromDB=""100"" ToDB=""200"" FromFB=""300"" ToFB=""400"" FromFC=""500"" ToFC=""600"" /></SafetySettings><RuntimeGroups>"));
        string exported = Path.Combine(workspace.Dir, "safety1");
        workspace.Plc(source).GetSafetyAdministration().ExportConfig(exported);
        string file = Path.Combine(exported, ConfigurationFile);
        Assert.Contains("RTG_1", File.ReadAllText(file));
        // The source is closed before the target project is opened from its own file.
        source.Close();

        // The target differs in maximum cycle time and runtime group name; after import its export
        // matches the first byte for byte, so the import overwrote both.
        var target = workspace.Portal.OpenProject(workspace.Write(Path.Combine("T", "T.ap17"),
            Workspace.ProjectXml.Replace("MaximumCycleTime=\"300000\"", "MaximumCycleTime=\"100000\"").Replace("\"RTG_1\"", "\"RTG_Old\"")));
        var safety = workspace.Plc(target).GetSafetyAdministration();
        safety.ImportConfig(exported);
        string again = Path.Combine(workspace.Dir, "safety2");
        safety.ExportConfig(again);
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(again, ConfigurationFile)));
    }

    [Fact]
    public void SafetyPrintWritesTheSummaryToThePathOrBesideTheProject()
    {
        using var workspace = new Workspace();
        var plc = workspace.Plc(workspace.Open());
        string path = Path.Combine(workspace.Dir, "print", "summary.pdf");
        // An explicit path in a folder that does not yet exist returns true and writes a summary
        // naming the runtime group.
        Assert.True(plc.SafetyPrint(path));
        Assert.Contains("Runtime group 'RTG_1'", File.ReadAllText(path));
        // With a null path the printout goes to UserFiles inside the project folder, named after
        // the PLC.
        Assert.True(plc.SafetyPrint(null));
        Assert.Contains("PLC_1", File.ReadAllText(Path.Combine(workspace.Dir, "P", "UserFiles", "F-Printout_PLC_1.pdf")));
    }

    [Fact]
    public void PlcWithoutSafetyHasNoAdministrationAndPrintsNothing()
    {
        using var workspace = new Workspace();
        // RegexOptions.Singleline lets the greedy pattern span lines, removing everything from the
        // first opening to the last closing SafetyAdministration tag.
        var plc = workspace.Plc(workspace.Open(Regex.Replace(Workspace.ProjectXml, "<SafetyAdministration.*</SafetyAdministration>", "", RegexOptions.Singleline)));
        Assert.Null(plc.GetSafetyAdministration());
        string path = Path.Combine(workspace.Dir, "summary.pdf");
        // Without safety, SafetyPrint returns false and writes no file.
        Assert.False(plc.SafetyPrint(path));
        Assert.False(File.Exists(path));
    }

    // 15. HMI

    [Fact]
    public void HmiCompilesAndUpgrades()
    {
        using var workspace = new Workspace();
        // The HMI is named after its runtime device item, not the device HMI_1 used by the editor
        // test.
        var hmi = Assert.Single(workspace.Open().GetHmis());
        Assert.Equal("HMI_RT_1", hmi.GetName());
        Assert.True(hmi.CompileHardware());
        Assert.True(hmi.CompileSoftware());
        // UpgradeHardware(false) on the HMI alone gives the same firmware step as the project-wide
        // upgrade.
        hmi.UpgradeHardware(false);
        Assert.Equal("OrderNumber:6AV2 124-0GC01-0AX0/V17.0", hmi.GetProperty("TypeIdentifier"));
    }

    [Fact]
    public void HmiCompileHardwareReportsErrors()
    {
        using var workspace = new Workspace();
        // Adding this IpAddress attribute to the runtime item is enough to make CompileHardware
        // return false instead of throwing.
        var hmi = workspace.Open(Workspace.ProjectXml.Replace(@"<DeviceItem Name=""HMI_RT_1""", @"<DeviceItem Name=""HMI_RT_1"" IpAddress=""127.0.0.10""")).GetHmis()[0];
        Assert.False(hmi.CompileHardware());
    }

    // 16. Tests in the project

    [Fact]
    public void ApplicationTestExportsTheScopeItWasGiven()
    {
        using var workspace = new Workspace();
        var test = Assert.Single(workspace.Open().GetApplicationTests());
        // The scope names an existing PLC and instance data block; the exported ExecutionMode
        // value for ExternallyManagedPLCSIMInstance is "Offline".
        test.SetScope("PLC_1", "F_Main_DB", TestExecutionMode.ExternallyManagedPLCSIMInstance);
        string directory = Path.Combine(workspace.Dir, "tests");
        // Exporting twice into the same folder succeeds both times, and the first call creates the
        // folder.
        Assert.True(test.Export(directory));
        Assert.True(test.Export(directory));
        string file = Path.Combine(directory, "AppTest_1.TAT");
        Assert.Equal("PLC_1", Attribute(file, "ScopePlc"));
        Assert.Equal("F_Main_DB", Attribute(file, "ScopeInstance"));
        Assert.Equal("Offline", Attribute(file, "ExecutionMode"));
    }

    [Fact]
    public void SystemTestExportsTheScopeItWasGiven()
    {
        using var workspace = new Workspace();
        var test = Assert.Single(workspace.Open().GetSystemTests());
        string directory = Path.Combine(workspace.Dir, "tests");
        string file = Path.Combine(directory, "SysTest_1.TST");
        // The interface folder must exist before SetScope; its full path is written unchanged to
        // the export, and UserDefined is exported as "Numeric".
        string folder = Directory.CreateDirectory(Path.Combine(workspace.Dir, "interfaces")).FullName;
        test.SetScope("opc.tcp://10.0.0.2:4840", OpcuaServerInterfaces.UserDefined, folder);
        Assert.True(test.Export(directory));
        Assert.Equal("opc.tcp://10.0.0.2:4840", Attribute(file, "ServerAddress"));
        Assert.Equal("Numeric", Attribute(file, "ServerInterface"));
        Assert.Equal(folder, Attribute(file, "InterfaceFolder"));
    }

    [Fact]
    public void TestScopesNeedAKnownPlcAndInstanceOrAnOpcUaAddressAndAnExistingFolder()
    {
        using var workspace = new Workspace();
        var project = workspace.Open();
        var applicationTest = project.GetApplicationTests()[0];
        // SetScope refuses an unknown PLC, an unknown instance, an http address with no folder,
        // and an opc.tcp address whose interface folder does not exist, each with
        // OpennessAccessException.
        Assert.Throws<OpennessAccessException>(() => applicationTest.SetScope("PLC_9", "F_Main_DB", TestExecutionMode.SystemManagedPLCSIMInstance));
        Assert.Throws<OpennessAccessException>(() => applicationTest.SetScope("PLC_1", "Nothing", TestExecutionMode.SystemManagedPLCSIMInstance));
        var systemTest = project.GetSystemTests()[0];
        Assert.Throws<OpennessAccessException>(() => systemTest.SetScope("http://10.0.0.1", OpcuaServerInterfaces.StandardSIMATIC, null));
        Assert.Throws<OpennessAccessException>(() => systemTest.SetScope("opc.tcp://10.0.0.1:4840", OpcuaServerInterfaces.UserDefined, Path.Combine(workspace.Dir, "missing")));
    }

    [Fact]
    public void RuleSetExportsItsRules()
    {
        using var workspace = new Workspace();
        var ruleSet = Assert.Single(workspace.Open().GetRuleSets());
        string directory = Path.Combine(workspace.Dir, "rules");
        // Repeated exports into the same folder both return true; the root of Rules_1.xml lists
        // the rule under its Rules attribute.
        Assert.True(ruleSet.Export(directory));
        Assert.True(ruleSet.Export(directory));
        Assert.Equal("NamePrefix", Attribute(Path.Combine(directory, "Rules_1.xml"), "Rules"));
    }
}
