using System.Linq;
using Xunit;

namespace Siemens.TiaPortal.OpennessApi17.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void OpensTheProject()
        {
            using var workspace = new Workspace();
            var project = workspace.Open();
            var plc = workspace.Plc(project);
            Assert.Equal("PLC_1", plc.GetName());
            Assert.Equal(new[] { "Main", "F_Main", "F_Main_DB", "FB_Motor", "DB_Motor" }, plc.GetProgramBlocks(null).Select(b => b.GetName()));
            Assert.Equal("HMI_RT_1", Assert.Single(project.GetHmis()).GetName());
        }
    }
}
