/*
 * Gives each test its own temporary folder, a Global and, once opened, a portal on a hand-written
 * project file. A test calls Open to write the XML as P/P.ap17 under the folder and open it in a
 * new portal. Plc then takes the first PLC of that project, and Write and Read put other files
 * beside it or read them back. Dispose closes any opened portal and then deletes the folder. The
 * assembly attribute makes the tests run one at a time.
 */
using System;
using System.IO;
using Siemens.TiaPortal.OpennessApi17.Implementations;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Siemens.TiaPortal.OpennessApi17.Tests
{
    /// <summary>
    /// A temporary folder with a project written by hand, and the Global and portal that open it.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Default project for Open: one PLC station holding blocks in system, user and
        /// system-block groups, tag tables with a tag and a constant, data types, watch and force
        /// tables, an external source, a technology object, a software unit with relations, and a
        /// safety runtime group, plus an HMI device and test suite entries. Instance DBs name their
        /// FB through InstanceOfName, and the runtime group names F_Main and F_Main_DB, which both
        /// appear among the program blocks. Both device items list AvailableTypeIdentifiers that
        /// differ from their TypeIdentifier.
        /// </summary>
        public const string ProjectXml = @"<Project Name=""P"">
  <Devices>
    <Device Name=""Station_1"">
      <DeviceItems>
        <DeviceItem Name=""PLC_1"" Classification=""CPU"" IpAddress=""127.0.0.10"" ModuleDescriptionUpdateAvailable=""true""
            TypeIdentifier=""OrderNumber:6ES7 516-3FN02-0AB0/V2.9""
            AvailableTypeIdentifiers=""OrderNumber:6ES7 516-3FN02-0AB0/V3.0;OrderNumber:6ES7 516-3FN03-0AB0/V3.1"">
          <PlcSoftware Name=""PLC_1"">
            <PlcBlockSystemGroup Name=""Program blocks"">
              <Blocks>
                <PlcBlock Name=""Main"" BlockType=""OB"" />
                <PlcBlock Name=""F_Main"" BlockType=""FB"" />
                <PlcBlock Name=""F_Main_DB"" BlockType=""DB"" ProgrammingLanguage=""DB"" InstanceOfName=""F_Main"" />
              </Blocks>
              <Groups>
                <PlcBlockUserGroup Name=""Motors"">
                  <Blocks>
                    <PlcBlock Name=""FB_Motor"" BlockType=""FB"" ProgrammingLanguage=""SCL"" Source=""FUNCTION_BLOCK &quot;FB_Motor&quot;&#10;  Axis_1.Enable := TRUE;&#10;END_FUNCTION_BLOCK"" />
                    <PlcBlock Name=""DB_Motor"" BlockType=""DB"" ProgrammingLanguage=""DB"" InstanceOfName=""FB_Motor"" />
                  </Blocks>
                </PlcBlockUserGroup>
              </Groups>
              <SystemBlockGroups>
                <PlcSystemBlockGroup Name=""System blocks"">
                  <Groups>
                    <PlcSystemBlockGroup Name=""Program resources"">
                      <Blocks>
                        <PlcBlock Name=""RTM"" BlockType=""FB"" ProgrammingLanguage=""DB_ARRAY"" />
                      </Blocks>
                    </PlcSystemBlockGroup>
                  </Groups>
                </PlcSystemBlockGroup>
              </SystemBlockGroups>
            </PlcBlockSystemGroup>
            <PlcTagTableSystemGroup Name=""PLC tags"">
              <TagTables>
                <PlcTagTable Name=""Default"">
                  <Tags><PlcTag Name=""Start"" LogicalAddress=""%I0.0"" /></Tags>
                  <UserConstants><PlcUserConstant Name=""Max"" Value=""10"" /></UserConstants>
                </PlcTagTable>
              </TagTables>
              <Groups>
                <PlcTagTableUserGroup Name=""IO"">
                  <TagTables><PlcTagTable Name=""Inputs"" /></TagTables>
                </PlcTagTableUserGroup>
              </Groups>
            </PlcTagTableSystemGroup>
            <PlcTypeSystemGroup Name=""PLC data types"">
              <Types><PlcType Name=""UDT_Motor"" /></Types>
              <Groups>
                <PlcTypeUserGroup Name=""Drives"">
                  <Types><PlcType Name=""UDT_Drive"" /></Types>
                </PlcTypeUserGroup>
              </Groups>
            </PlcTypeSystemGroup>
            <PlcWatchAndForceTableSystemGroup Name=""Watch and force tables"">
              <WatchTables><PlcWatchTable Name=""Watch_1"" /></WatchTables>
              <ForceTables><PlcForceTable Name=""Force_1"" /></ForceTables>
            </PlcWatchAndForceTableSystemGroup>
            <PlcExternalSourceSystemGroup Name=""External source files"">
              <ExternalSources>
                <PlcExternalSource Name=""Extra.scl"" Content=""FUNCTION &quot;FC_Extra&quot;&#10;END_FUNCTION"" />
              </ExternalSources>
            </PlcExternalSourceSystemGroup>
            <TechnologicalInstanceDBSystemGroup Name=""Technology objects"">
              <TechnologicalObjects><TechnologicalInstanceDB Name=""Axis_1"" /></TechnologicalObjects>
            </TechnologicalInstanceDBSystemGroup>
            <PlcUnitSystemGroup Name=""Software units"">
              <Units>
                <PlcUnit Name=""Unit_1"" Author=""Tester"" Namespace=""Line"">
                  <PlcBlockSystemGroup Name=""Program blocks"">
                    <Blocks><PlcBlock Name=""UnitBlock"" Source=""Axis_1"" /></Blocks>
                  </PlcBlockSystemGroup>
                  <PlcTagTableSystemGroup Name=""PLC tags"">
                    <TagTables><PlcTagTable Name=""UnitTags"" /></TagTables>
                  </PlcTagTableSystemGroup>
                  <PlcTypeSystemGroup Name=""PLC data types"">
                    <Types><PlcType Name=""UnitType"" /></Types>
                  </PlcTypeSystemGroup>
                  <Relations><PlcUnitRelation Name=""Axis_1"" RelationType=""Package"" /></Relations>
                </PlcUnit>
              </Units>
            </PlcUnitSystemGroup>
          </PlcSoftware>
          <SafetyAdministration OfflineSerialNumber=""F-1234"" OfflineProgramPassword=""safe"">
            <RuntimeGroups>
              <RuntimeGroup Name=""RTG_1"" MainSafetyBlockName=""F_Main"" MainSafetyBlockIDbName=""F_Main_DB"" InfoDbName=""RTG_1_Info"" MaximumCycleTime=""300000"" />
            </RuntimeGroups>
          </SafetyAdministration>
        </DeviceItem>
      </DeviceItems>
    </Device>
    <Device Name=""HMI_1"">
      <DeviceItems>
        <DeviceItem Name=""HMI_RT_1"" TypeIdentifier=""OrderNumber:6AV2 124-0GC01-0AX0/V16.0""
            AvailableTypeIdentifiers=""OrderNumber:6AV2 124-0GC01-0AX0/V17.0"">
          <HmiTarget Name=""HMI_RT_1"" />
        </DeviceItem>
      </DeviceItems>
    </Device>
  </Devices>
  <TestSuiteService>
    <ApplicationTestGroup><TestCases><TestCase Name=""AppTest_1"" /></TestCases></ApplicationTestGroup>
    <SystemTestGroup><TestCases><SystemTestCase Name=""SysTest_1"" /></TestCases></SystemTestGroup>
    <StyleGuideGroup><RuleSets><RuleSet Name=""Rules_1"" Rules=""NamePrefix"" /></RuleSets></StyleGuideGroup>
  </TestSuiteService>
</Project>";

        public Workspace()
        {
            // Property initializers run before the constructor body, so Dir already holds its
            // unique path here, and CreateDirectory also builds the shared parent folder if
            // needed.
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, so each Workspace gets its own folder
        /// below the shared openness-tests folder in the temp path.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "openness-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each Workspace builds its own Global up front, before any portal exists.
        /// </summary>
        public Global Global { get; } = new Global();

        /// <summary>
        /// Stays null until Open runs; Dispose allows for that.
        /// </summary>
        public IPortal Portal { get; private set; }

        /// <summary>Writes a file below the folder and gives its full path.</summary>
        public string Write(string relativePath, string content)
        {
            // Relative paths may contain subfolders, such as P/P.ap17 from Open.
            string path = Path.Combine(Dir, relativePath);
            // Creates any missing parent folders; folders that already exist are left as they are.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Replaces the file if it is already there, so writing the same path twice keeps only
            // the last content.
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Reads from the same root that Write uses, so a test can check files that the code under
        /// test has written below Dir.
        /// </summary>
        public string Read(string relativePath) => File.ReadAllText(Path.Combine(Dir, relativePath));

        /// <summary>Writes the project as P/P.ap17 and opens it in a new portal.</summary>
        public IProject Open(string projectXml = ProjectXml, PortalMode mode = PortalMode.WithoutGraphicalUserInterface)
        {
            // The project file always lands at Dir/P/P.ap17, so any other XML passed in replaces
            // the default text at that same path.
            string path = Write(Path.Combine("P", "P.ap17"), projectXml);
            // The portal is kept in Portal so that Dispose can close it later.
            Portal = Global.OpenPortal(mode);
            // Opens the file just written and returns that project to the test.
            return Portal.OpenProject(path);
        }

        /// <summary>
        /// Takes the first entry of GetPlcs; with the default XML the only CPU device item is
        /// PLC_1.
        /// </summary>
        public IPlc Plc(IProject project) => project.GetPlcs()[0];

        public void Dispose()
        {
            // The portal is closed before its project folder is removed; when Open never ran,
            // Portal is null and nothing is closed.
            Portal?.Dispose();
            // Deletes the folder recursively, together with the project and every file written
            // through Write.
            Directory.Delete(Dir, true);
        }
    }
}
