/*
 * Exercises the Openness wrapper end to end: each test builds project and library XML in memory,
 * writes it into a temporary Workspace, opens a portal without a user interface and asserts what
 * the portal, projects, global libraries and multiuser sessions do. The static GUIDs are shared by
 * every fixture, so separately written source libraries, target libraries and the project library
 * still refer to the same types and versions. Two pieces of process-wide state are touched and put
 * back: WithServers sets and clears the server and session root environment variables, and
 * CaptureLog redirects the log file and restores the default path. Tests that attach first call
 * CloseRunningPortals so that only their own portal can be found.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using Siemens.TiaPortal.OpennessApi17.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Xunit;

namespace Siemens.TiaPortal.OpennessApi17.Tests
{
    /// <summary>The portal's jobs: connecting and logging, projects, global libraries and their types, multiuser.</summary>
    public class PortalJobsTests
    {
        /// <summary>
        /// Every portal here is opened in this mode; the attach test shows such a portal is found
        /// by this mode and by AnyUserInterface but not by WithGraphicalUserInterface.
        /// </summary>
        private const PortalMode NoUserInterface = PortalMode.WithoutGraphicalUserInterface;

        /// <summary>
        /// Created once per run; PumpGuid and ValveGuid mark the types and ValveV1 and ValveV2 the
        /// valve versions, so matching by GUID links the same type across the source library, the
        /// target library and the project in LineXml.
        /// </summary>
        private static readonly Guid PumpGuid = Guid.NewGuid(), ValveGuid = Guid.NewGuid(), ValveV1 = Guid.NewGuid(), ValveV2 = Guid.NewGuid();

        /// <summary>A type version holding a block whose source is the version number.</summary>
        private static string Version(string number, Guid guid, string attributes = "") =>
            $@"<LibraryTypeVersion VersionNumber=""{number}"" Guid=""{guid}"" {attributes}><PlcBlock Name=""Content"" BlockType=""FB"" Source=""{number}"" /></LibraryTypeVersion>";

        /// <summary>
        /// The source library's valve versions; the project and the update target hold only 1.0.0
        /// with the same GUID, so 2.0.0 is the newer version the update tests expect to arrive,
        /// with Source "2.0.0" in its block.
        /// </summary>
        private static readonly string NewValve = Version("1.0.0", ValveV1)
            + Version("2.0.0", ValveV2, @"Author=""Cy"" State=""InWork"" ModifiedDate=""2024-05-06T07:08:09""");

        /// <summary>A library with FB_Pump (if pump) in its root folder and FB_Valve of the given versions in the folder Valves.</summary>
        private static string Library(string name, string valveVersions, bool pump = true) =>
            $@"<UserGlobalLibrary Name=""{name}"" Author=""Ann""><LibraryTypeSystemFolder>
  <Types>{(pump ? $@"<LibraryType Name=""FB_Pump"" Guid=""{PumpGuid}""><Versions>{Version("1.0.0", Guid.NewGuid())}</Versions></LibraryType>" : "")}</Types>
  <Folders><LibraryTypeUserFolder Name=""Valves""><Types><LibraryType Name=""FB_Valve"" Author=""Bob"" Guid=""{ValveGuid}""><Versions>{valveVersions}</Versions></LibraryType></Types></LibraryTypeUserFolder></Folders>
</LibraryTypeSystemFolder></UserGlobalLibrary>";

        /// <summary>A project whose block Valve_1, on the PLC of its second device, is an instance of FB_Valve 1.0.0 of its project library.</summary>
        private static readonly string LineXml = $@"<Project Name=""Line""><Devices><Device Name=""HMI_1""><DeviceItems><DeviceItem Name=""HMI_RT_1"" /></DeviceItems></Device><Device Name=""Station_1""><DeviceItems><DeviceItem Name=""PLC_1"" Classification=""CPU""><PlcSoftware Name=""PLC_1"">
<PlcBlockSystemGroup Name=""Program blocks""><Blocks><PlcBlock Name=""Valve_1"" BlockType=""FB"" Source=""1.0.0"" LibraryTypeVersionGuid=""{ValveV1}"" /></Blocks></PlcBlockSystemGroup>
</PlcSoftware></DeviceItem></DeviceItems></Device></Devices><ProjectLibrary><LibraryTypeSystemFolder><Folders><LibraryTypeUserFolder Name=""Valves""><Types><LibraryType Name=""FB_Valve"" Guid=""{ValveGuid}""><Versions>{Version("1.0.0", ValveV1)}</Versions></LibraryType>
</Types></LibraryTypeUserFolder></Folders></LibraryTypeSystemFolder></ProjectLibrary></Project>";

        /// <summary>Ends portals left running, so that attaching finds only the test's own.</summary>
        private static void CloseRunningPortals(IGlobal global)
        {
            // AttachToPortal gives null once nothing of any mode is running, which the type
            // pattern turns into the loop's end; each portal found is disposed before the next
            // attach.
            while (global.AttachToPortal(PortalMode.AnyUserInterface) is IPortal running)
            {
                running.Dispose();
            }
        }

        /// <summary>Runs the action with the log sent to Logs/run.log of the workspace; gives that log's text.</summary>
        private static string CaptureLog(Workspace workspace, Action action)
        {
            // The log goes under the workspace's Logs folder, the same folder
            // SetUpgraderLogWritesAProjectLogBesideTheLog searches for the upgrader log.
            string path = Path.Combine(workspace.Dir, "Logs", "run.log");
            workspace.Global.SetLogPath(path);
            try
            {
                action();
            }
            finally
            {
                // Resetting in finally points the log back at the default file under the
                // application folder even when the action throws, so later tests do not write into
                // this workspace's run.log.
                workspace.Global.SetLogPath(Path.Combine(AppContext.BaseDirectory, "Logs", "TiaScriptingPython.log"));
            }
            // Read only after the path was reset and only when the action did not throw, so the
            // text holds just what the action logged.
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Opens the library "Lib" with FB_Pump in its root and FB_Valve 1.0.0 and 2.0.0 in the
        /// folder Valves.
        /// </summary>
        private static IGlobalLibrary OpenSourceLibrary(Workspace workspace, IPortal portal) =>
            portal.OpenGlobalLibrary(workspace.Write("Lib/Lib.al17", Library("Lib", NewValve)));

        /// <summary>
        /// In LineXml the only PLC holds the single block Valve_1, so this returns that block, the
        /// instance of FB_Valve.
        /// </summary>
        private static IProgramBlock FirstBlock(IProject project) => project.GetPlcs()[0].GetProgramBlocks(null)[0];

        /// <summary>
        /// Gives the version numbers as strings in the order GetVersions returns them, e.g. {
        /// "1.0.0", "2.0.0" } for FB_Valve in the source library.
        /// </summary>
        private static string[] VersionNumbers(ILibraryTypeFolder folder, string typeName) =>
            folder.FindLibraryType(typeName).GetVersions().Select(v => v.GetVersionNumber().ToString()).ToArray();

        /// <summary>Runs the test with the project servers Main (localhost:8735, project Line) and Other (no projects), beside a plain folder.</summary>
        private static void WithServers(Action<Workspace, IPortal> test)
        {
            using var workspace = new Workspace();
            // Main holds the project Line; Other holds no project folder, so GetServerProjectNames
            // on it would find none.
            workspace.Write("Servers/Main/server.xml", @"<ProjectServer ServerName=""Main"" Host=""localhost"" Port=""8735""/>");
            workspace.Write("Servers/Main/Line/Line.ap17", LineXml);
            workspace.Write("Servers/Other/server.xml", @"<ProjectServer ServerName=""Other"" Host=""build.example.com"" Port=""9000""/>");
            // A folder without server.xml: ProjectServersAreListedFoundAndPrinted expects only
            // Main and Other to be listed, so it is not taken for a server.
            Directory.CreateDirectory(Path.Combine(workspace.Dir, "Servers", "Plain"));
            // Set before the portal opens, since the portal is what reads the servers and places
            // the session mirrors.
            Environment.SetEnvironmentVariable("PROJECT_SERVER_ROOT", Path.Combine(workspace.Dir, "Servers"));
            Environment.SetEnvironmentVariable("LOCAL_SESSION_ROOT", Path.Combine(workspace.Dir, "Sessions"));
            try
            {
                // The portal is opened inside try and disposed by the using before finally runs,
                // so the variables are cleared even when opening or the test fails.
                using var portal = workspace.Global.OpenPortal(NoUserInterface);
                test(workspace, portal);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PROJECT_SERVER_ROOT", null);
                Environment.SetEnvironmentVariable("LOCAL_SESSION_ROOT", null);
            }
        }

        // 1. Connect and log

        [Fact]
        public void AttachToPortalFindsARunningPortalOfTheModeOrNull()
        {
            using var workspace = new Workspace();
            // Without this a portal left by an earlier test could make the null check below fail.
            CloseRunningPortals(workspace.Global);
            Assert.Null(workspace.Global.AttachToPortal(PortalMode.AnyUserInterface));
            using (var portal = workspace.Global.OpenPortal(NoUserInterface))
            {
                // Attaching gives a second handle on the same process, so handles are compared by
                // process id.
                Assert.Equal(portal.GetProcessId(), workspace.Global.AttachToPortal(NoUserInterface).GetProcessId());
                Assert.Equal(portal.GetProcessId(), workspace.Global.AttachToPortal(PortalMode.AnyUserInterface).GetProcessId());
                Assert.Null(workspace.Global.AttachToPortal(PortalMode.WithGraphicalUserInterface));
            }
            // Leaving the using block disposed the only portal, so nothing is left to attach to.
            Assert.Null(workspace.Global.AttachToPortal(PortalMode.AnyUserInterface));
        }

        [Fact]
        public void OpenAttachProjectOpensAProjectFileOrRetrievesAnArchive()
        {
            using var workspace = new Workspace();
            CloseRunningPortals(workspace.Global);
            // Given a project file, OpenAttachProject opens it in a newly started portal.
            var project = workspace.Global.OpenAttachProject(workspace.Write("P/P.ap17", Workspace.ProjectXml), NoUserInterface);
            using var portal = project.GetPortal();
            Assert.Equal("PLC_1", workspace.Plc(project).GetName());
            // Archiving gives the archive's path, workspace.Dir plus "A.zap17" as the next test
            // asserts.
            string archive = project.Archive(workspace.Dir, "A", false);
            project.Close();

            // Given an archive, the same call retrieves it beside the archive into a folder named
            // after it, here A/P/P.ap17.
            var retrieved = workspace.Global.OpenAttachProject(archive, NoUserInterface);
            // The same process id shows the second call attached to the portal started by the
            // first instead of starting another.
            Assert.Equal(portal.GetProcessId(), retrieved.GetPortal().GetProcessId());
            Assert.True(File.Exists(Path.Combine(workspace.Dir, "A", "P", "P.ap17")));
            Assert.Equal("PLC_1", workspace.Plc(retrieved).GetName());
        }

        [Fact]
        public void LogGoesToTheSetFileAndToTheConsoleWhileEnabled()
        {
            using var workspace = new Workspace();
            var project = workspace.Open();
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            string log;
            try
            {
                // With the console appenders off, the first save reaches only the log file, so
                // exactly one "Project saved!" line can appear on the console.
                workspace.Global.DisableConsoleAppenders();
                log = CaptureLog(workspace, project.Save);
                workspace.Global.EnableConsoleAppenders();
                // Enabling twice must not add a second console appender; the Assert.Single below
                // fails if the second save is printed twice.
                workspace.Global.EnableConsoleAppenders();
                // This save runs after CaptureLog reset the log path, so run.log still equals the
                // captured text, which the second assertion checks.
                project.Save();
            }
            finally
            {
                Console.SetOut(original);
                // Re-enabled in finally so later tests keep console output even when a step above
                // throws.
                workspace.Global.EnableConsoleAppenders();
            }
            Assert.Contains("Project saved!", log);
            Assert.Equal(log, workspace.Read("Logs/run.log"));
            Assert.Single(output.ToString().Split('\n'), line => line.Contains("Project saved!"));
        }

        // 2. Projects

        [Fact]
        public void CreateProjectWritesANewProjectThatGetProjectReturns()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            Assert.Null(portal.GetProject());
            // The last argument is false, so an existing target folder would be refused, as
            // AnExistingTargetIsRefusedUnlessDeletingIsAllowed shows.
            portal.CreateProject(workspace.Dir, "New", false);
            Assert.Contains(@"<Project Name=""New""", workspace.Read("New/New.ap17"));
            Assert.Equal("New", portal.GetProject().GetProperty("Name"));
        }

        [Fact]
        public void OpenProjectWithCopyAndRetrieveArchiveOpenTheirOwnProject()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            // The copy goes into Copies/P/P.ap17; later edits reach only the copy, and the
            // original file stays byte for byte as written.
            var copy = portal.OpenProjectWithCopy(workspace.Write("P/P.ap17", Workspace.ProjectXml), Path.Combine(workspace.Dir, "Copies"), false);
            copy.SetProperty("Author", "Dee");
            copy.Save();
            Assert.Contains(@"Author=""Dee""", workspace.Read("Copies/P/P.ap17"));
            Assert.Equal(Workspace.ProjectXml, workspace.Read("P/P.ap17"));
            string archive = copy.Archive(workspace.Dir, "A", false);
            Assert.Equal(Path.Combine(workspace.Dir, "A.zap17"), archive);
            // Closed before retrieving, because a portal holds one open project at a time, as
            // HostErrorsBecomeOpennessAccessException shows.
            copy.Close();
            var retrieved = portal.RetrieveArchive(Path.Combine(workspace.Dir, "R"), archive, false);
            // The author set on the copy survives archiving and retrieving.
            Assert.Equal("Dee", retrieved.GetProperty("Author"));
            Assert.True(File.Exists(Path.Combine(workspace.Dir, "R", "P", "P.ap17")));
        }

        [Fact]
        public void SetUpgraderLogWritesAProjectLogBesideTheLog()
        {
            using var workspace = new Workspace();
            var project = workspace.Open();
            // The finally below removes the upgrader appender from the log4net root so it does not
            // keep writing into this workspace in later tests; ?.Close covers the case where it
            // was never added.
            try
            {
                CaptureLog(workspace, () =>
                {
                    // The upgrader log is created while run.log is the current log file, so it
                    // lands in the same Logs folder as Upgrader_P_ followed by a varying part.
                    workspace.Portal.SetUpgraderLog("P");
                    project.Save();
                });
                // Assert.Single also fails if the appender wrote more than one matching file.
                string upgraderLog = Assert.Single(Directory.GetFiles(Path.Combine(workspace.Dir, "Logs"), "Upgrader_P_*.log"));
                Assert.Contains("Project saved!", File.ReadAllText(upgraderLog));
            }
            finally
            {
                ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.RemoveAppender("TiaPortalProjectUpgraderAppender")?.Close();
            }
        }

        [Fact]
        public void DetachKeepsTheProcessAndClosePortalEndsIt()
        {
            using var workspace = new Workspace();
            CloseRunningPortals(workspace.Global);
            var project = workspace.Open();
            var portal = workspace.Portal;
            Assert.Equal(portal.GetProcessId(), project.GetPortal().GetProcessId());
            // Detaching makes this handle unusable, yet the process and its open project stay, as
            // the attach below finds them.
            portal.Detach();
            Assert.Throws<OpennessAccessException>(() => portal.GetProject());
            // Disposing a detached handle leaves the process running.
            portal.Dispose();

            using var attached = workspace.Global.AttachToPortal(NoUserInterface);
            Assert.Equal(portal.GetProcessId(), attached.GetProcessId());
            Assert.Equal("P", attached.GetProject().GetProperty("Name"));
            // ClosePortal, unlike Detach, ends the process, so no portal of any mode can be
            // attached afterwards.
            attached.ClosePortal();
            Assert.Throws<OpennessAccessException>(() => attached.GetProject());
            Assert.Null(workspace.Global.AttachToPortal(PortalMode.AnyUserInterface));
        }

        [Fact]
        public void AnExistingTargetIsRefusedUnlessDeletingIsAllowed()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            // Makes the target folder New exist with a file in it before the project is created
            // there.
            string old = workspace.Write(Path.Combine("New", "old.txt"), "old");
            // With deleting not allowed the existing folder is refused and the file is kept.
            Assert.Throws<InvalidOperationException>(() => portal.CreateProject(workspace.Dir, "New", false));
            Assert.True(File.Exists(old));
            // With deleting allowed the old folder contents are removed before the new project is
            // written.
            portal.CreateProject(workspace.Dir, "New", true);
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void HostErrorsBecomeOpennessAccessException()
        {
            using var workspace = new Workspace();
            workspace.Open();
            string other = workspace.Write("Q/Q.ap17", Workspace.ProjectXml);
            // The message is checked word for word, so it must pass through the exception
            // unchanged.
            Assert.Equal("Another project is already open.", Assert.Throws<OpennessAccessException>(() => workspace.Portal.OpenProject(other)).Message);
        }

        // 3. Global libraries

        [Fact]
        public void GlobalLibrariesAreOpenedListedFoundAndClosed()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            string path = workspace.Write("Lib/Lib.al17", Library("Lib", NewValve));
            portal.OpenGlobalLibrary(path);
            Assert.Equal("Lib", Assert.Single(portal.GetGlobalLibraryInfos()).GetName());
            Assert.Equal(path, portal.GetGlobalLibrary("Lib").GetPath().FullName);
            Assert.Null(portal.GetGlobalLibrary("Other"));
            // Opening a library path that is already open is refused rather than opening it twice.
            Assert.Throws<OpennessAccessException>(() => portal.OpenGlobalLibrary(path));

            portal.CloseGlobalLibrary("Lib");
            Assert.Null(portal.GetGlobalLibrary("Lib"));
            Assert.Empty(portal.GetGlobalLibraryInfos());
            // Closing a library name that is no longer open is refused.
            Assert.Throws<OpennessAccessException>(() => portal.CloseGlobalLibrary("Lib"));
        }

        [Fact]
        public void GlobalLibraryCopyAndArchiveOpenTheirOwnFiles()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            var copy = portal.OpenGlobalLibraryWithCopy(workspace.Write("Lib/Lib.al17", Library("Lib", NewValve)), Path.Combine(workspace.Dir, "Copies"), false);
            // The copy goes into a folder named after the library under the given directory.
            Assert.Equal(Path.Combine(workspace.Dir, "Copies", "Lib", "Lib.al17"), copy.GetPath().FullName);
            // Writes L.zal17 into workspace.Dir, the path retrieved below.
            copy.Archive(workspace.Dir, "L", false);
            // Libraries are closed by name, so "Lib" closes the copy just opened.
            portal.CloseGlobalLibrary("Lib");

            var retrieved = portal.RetrieveArchiveLibrary(Path.Combine(workspace.Dir, "R"), Path.Combine(workspace.Dir, "L.zal17"), false);
            Assert.Equal(Path.Combine(workspace.Dir, "R", "Lib", "Lib.al17"), retrieved.GetPath().FullName);
            // Both valve versions survive archiving and retrieving.
            Assert.Equal(new[] { "1.0.0", "2.0.0" }, VersionNumbers(retrieved.GetTypeFolder().FindFolder("Valves"), "FB_Valve"));
        }

        [Fact]
        public void UpdateLibraryBringsTheNewerVersionsIntoTheTarget()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            var source = OpenSourceLibrary(workspace, portal);
            // The target has FB_Valve 1.0.0 with the source's type and version GUIDs and no
            // FB_Pump.
            string targetPath = workspace.Write("Target/Target.al17", Library("Target", Version("1.0.0", ValveV1), pump: false));
            var target = portal.OpenGlobalLibrary(targetPath);
            // Naming FB_Valve and Target marks the target modified but brings nothing into the
            // root folder, so FB_Pump is not copied.
            source.UpdateLibrary("FB_Valve", "Target", UpdateMode.None, DeleteMode.None, ConflictMode.None);
            Assert.True(target.IsModified());
            Assert.Empty(target.GetTypeFolder().GetTypes());
            // With no type and no library named, this call is the one that brings FB_Pump in, as
            // the reopened root shows.
            source.UpdateLibrary(null, null, UpdateMode.None, DeleteMode.None, ConflictMode.None);
            target.Save();
            Assert.False(target.IsModified());

            portal.CloseGlobalLibrary("Target");
            // Reopening from disk shows what Save wrote, not only what the open library holds.
            var reopened = portal.OpenGlobalLibrary(targetPath).GetTypeFolder();
            Assert.Equal(new[] { "1.0.0", "2.0.0" }, VersionNumbers(reopened.FindFolder("Valves"), "FB_Valve"));
            Assert.Equal(PumpGuid, Assert.Single(reopened.GetTypes()).GetGuid());
        }

        [Fact]
        public void UpdateLibraryRefusesAClosedTargetAndAConflictingType()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            var source = OpenSourceLibrary(workspace, portal);
            Assert.Throws<OpennessAccessException>(() => source.UpdateLibrary("FB_Valve", "Target", UpdateMode.None, DeleteMode.None, ConflictMode.None));
            // Target gets its own FB_Pump with the same name but a new type GUID, which the
            // source's FB_Pump conflicts with.
            string conflicting = Library("Target", Version("1.0.0", ValveV1)).Replace(PumpGuid.ToString(), Guid.NewGuid().ToString());
            var target = portal.OpenGlobalLibrary(workspace.Write("Target/Target.al17", conflicting));
            // CancelIfStructureConflicts makes the update throw, and the check below shows the
            // target was left untouched.
            Assert.Throws<OpennessAccessException>(() => source.UpdateLibrary("FB_Pump", "Target", UpdateMode.None, DeleteMode.None, ConflictMode.CancelIfStructureConflicts));
            Assert.False(target.IsModified());
        }

        [Fact]
        public void UpdateProjectMovesTheInstancesOfTheLocalSessionToTheNewestVersion()
        {
            WithServers((workspace, portal) =>
            {
                var library = OpenSourceLibrary(workspace, portal);
                // Opens the server project Line as the local session S1, which becomes the
                // portal's project for UpdateProject.
                portal.CreateLocalSession("Main", "Line", "S1", null);
                // Updates the project library of the open project: FB_Valve gains 2.0.0 and
                // FB_Pump is added to the root folder.
                library.UpdateProject(UpdateMode.None, DeleteMode.None, ConflictMode.None);

                var project = portal.GetProject();
                var types = project.GetProjectLibrary().GetTypeFolder();
                Assert.Equal(new[] { "1.0.0", "2.0.0" }, VersionNumbers(types.FindFolder("Valves"), "FB_Valve"));
                Assert.Equal(PumpGuid, Assert.Single(types.GetTypes()).GetGuid());
                var block = FirstBlock(project);
                // Valve_1 now points at version 2.0.0; the getter gives the GUID as an uppercase
                // string, hence ToUpperInvariant.
                Assert.Equal(ValveV2.ToString().ToUpperInvariant(), ((IGuidGetter)block).GetTypeVersionGuid());
                // The instance took the block content of 2.0.0, whose Source is its version
                // number.
                Assert.Equal("2.0.0", block.GetProperty("Source"));
            });
        }

        // 4. Library types

        [Fact]
        public void LibraryTypesAreNavigatedAndLookedUpByName()
        {
            using var workspace = new Workspace();
            using var portal = workspace.Global.OpenPortal(NoUserInterface);
            var root = OpenSourceLibrary(workspace, portal).GetTypeFolder();
            Assert.Equal(new[] { "Valves" }, root.GetFolders().Select(f => f.GetName()));
            var valve = root.FindFolder("Valves").FindLibraryType("FB_Valve");
            Assert.Equal(ValveV2, valve.FindVersion("2.0.0").GetGuid());
            // Looking up from the root a type that sits only in a subfolder throws, so the lookup
            // does not search subfolders.
            Assert.Throws<ArgumentNullException>(() => root.FindLibraryType("FB_Valve"));
        }

        // 5. Multiuser

        [Fact]
        public void ProjectServersAreListedFoundAndPrinted()
        {
            WithServers((workspace, portal) =>
            {
                Assert.Equal(new[] { "Main", "Other" }, portal.GetProjectServers(null).Select(s => s.GetServerName()));
                // The "LOCAL" filter leaves only Main, the server whose host is localhost.
                Assert.Equal("Main", Assert.Single(portal.GetProjectServers("LOCAL")).GetServerName());
                // Lookup by address matches host and port together: port 9000 belongs only to
                // Other, which has another host, so nothing is found.
                Assert.Null(portal.GetProjectServer("http://localhost:9000"));
                // PrintInfo writes to the log, so its line is read from the captured log text.
                Assert.Contains("Server project: localhost Port:8735 Name: Main", CaptureLog(workspace, portal.GetProjectServer("http://localhost:8735").PrintInfo));

                Assert.Equal(new[] { "Line" }, portal.GetServerProjectNames("Main"));
                // A server can be named by its server name or by its address.
                Assert.Equal(new[] { "Line" }, portal.GetServerProjectNames("http://localhost:8735"));
                Assert.Throws<OpennessAccessException>(() => portal.GetServerProjectNames("Unknown"));
            });
        }

        [Fact]
        public void CloseCommitLocalSessionWritesTheServerProject()
        {
            WithServers((workspace, portal) =>
            {
                // The fourth argument names the session folder, so the mirror lands in
                // Sessions/Work/S1/Line.ap17.
                string mirror = portal.CreateLocalSession("Main", "Line", "S1", "Work");
                Assert.Equal(Path.Combine(workspace.Dir, "Sessions", "Work", "S1", "Line.ap17"), mirror);
                var project = portal.GetProject();
                Assert.True(FirstBlock(project).SetProperty("Source", "changed"));
                Assert.Equal(2, portal.CloseCommitLocalSession("Valve changed")); // Valve_1 and the library version's block are not compiled
                Assert.Contains(@"Source=""changed""", workspace.Read("Servers/Main/Line/Line.ap17"));
                // Committing also appends the session name and message to the server project's
                // history.txt.
                Assert.Contains("S1: Valve changed", workspace.Read("Servers/Main/Line/history.txt"));
                // Committing closes the local session, leaving the portal without a project.
                Assert.Null(portal.GetProject());
            });
        }

        [Fact]
        public void ASessionCommittedThroughAnotherPortalIsNoLongerOpenInTheFirst()
        {
            WithServers((workspace, portal) =>
            {
                portal.CreateLocalSession("Main", "Line", "S1", null);
                // GetPortal gives another handle on the same portal, and the commit is made
                // through it.
                portal.GetProject().GetPortal().CloseCommitLocalSession("Elsewhere");
                Assert.Null(portal.GetProject());
                // Closing a session that was already committed elsewhere must not throw.
                Assert.Null(Record.Exception(portal.CloseLocalSession));
            });
        }

        [Fact]
        public void CloseLocalSessionDiscardsAndDeleteLocalSessionRemovesTheMirror()
        {
            WithServers((workspace, portal) =>
            {
                // The server is given by address here; it resolves to Main, the same as its name.
                string mirror = portal.CreateLocalSession("http://localhost:8735", "Line", "S1", null);
                var project = portal.GetProject();
                FirstBlock(project).SetProperty("Source", "changed");
                project.Save();
                // Closing without commit discards the saved change: both the server project and
                // the mirror go back to LineXml.
                portal.CloseLocalSession();
                Assert.Equal(LineXml, workspace.Read("Servers/Main/Line/Line.ap17"));
                Assert.Equal(LineXml, File.ReadAllText(mirror));
                Assert.Null(portal.GetProject());
                // Reusing the name S1 is refused after the discard, as is opening a project the
                // server lacks.
                Assert.Throws<OpennessAccessException>(() => portal.CreateLocalSession("Main", "Line", "S1", null));
                Assert.Throws<OpennessAccessException>(() => portal.CreateLocalSession("Main", "Missing", "S2", null));

                portal.CreateLocalSession("Main", "Line", "S2", null);
                portal.DeleteLocalSession();
                // With no folder given, the session's mirror sits directly in Sessions/S2, and
                // DeleteLocalSession removes that folder.
                Assert.False(Directory.Exists(Path.Combine(workspace.Dir, "Sessions", "S2")));
                Assert.Null(portal.GetProject());
            });
        }
    }
}
