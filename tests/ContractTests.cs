/*
 * Checks that each ApiLevel maps to a version and a display name, with None and an out-of-range
 * value rejected, and that Global's assembly resolve handler returns the engineering assembly only
 * after a PortalInfo names its file.
 */
using System;
using System.IO;
using System.Reflection;
using Siemens.TiaPortal.OpennessApi17.Implementations;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

namespace Siemens.TiaPortal.OpennessApi17.Tests
{
    public class ContractTests
    {
        /// <summary>
        /// Derives InstallationPath from LibraryFilePath, so setting that one property to the
        /// loaded engineering assembly's location fixes both paths.
        /// </summary>
        private sealed class PortalInfo : IPortalInfo
        {
            public string SoftwareName => "Host";
            public ApiLevel UsedApiLevel => ApiLevel.V17;
            public Version TechnicalVersion => new Version(17, 0);
            public string InstallationPath => Path.GetDirectoryName(LibraryFilePath);
            public Version PublicApiVersion => new Version(17, 0);
            public string LibraryFilePath { get; set; }
        }

        [Fact]
        public void ApiLevelsMapToVersionsAndNames()
        {
            Assert.Equal(new Version(15, 1), ApiLevel.V15_1.ToVersion());
            Assert.Equal(new Version(19, 0), ApiLevel.V19.ToVersion());
            Assert.Equal("V15.1", ApiLevel.V15_1.ToFriendlyName());
            Assert.Equal("n/a", ApiLevel.None.ToFriendlyName());
            // None has the display name n/a but no version, and 42 matches no level, so each
            // throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ApiLevel.None.ToVersion());
            Assert.Throws<ArgumentOutOfRangeException>(() => ((ApiLevel)42).ToFriendlyName());
        }

        [Fact]
        public void AssemblyResolutionLoadsTheEngineeringAssemblyOfThePortalInfo()
        {
            IGlobal global = new Global();
            string engineering = typeof(Siemens.Engineering.TiaPortal).Assembly.Location;
            var request = new ResolveEventArgs(typeof(Siemens.Engineering.TiaPortal).Assembly.FullName);

            // With no PortalInfo an unrelated name gives null, the engineering name throws and a
            // null argument throws.
            Assert.Null(global.AssemblyResolveEventHandler(this, new ResolveEventArgs("Other.Assembly")));
            Assert.Throws<InvalidOperationException>(() => global.AssemblyResolveEventHandler(this, request));
            Assert.Throws<ArgumentNullException>(() => global.AssemblyResolveEventHandler(this, null));

            global.PortalInfo = new PortalInfo { LibraryFilePath = engineering };
            Assert.Same(typeof(Siemens.Engineering.TiaPortal).Assembly, global.AssemblyResolveEventHandler(this, request));
            // A bare simple name also resolves, but a name with another culture throws
            // FileLoadException.
            Assert.Same(typeof(Siemens.Engineering.TiaPortal).Assembly, global.AssemblyResolveEventHandler(this, new ResolveEventArgs("Siemens.Engineering")));
            var otherCulture = new ResolveEventArgs("Siemens.Engineering, Version=1.0.0.0, Culture=de-DE, PublicKeyToken=null");
            Assert.Throws<FileLoadException>(() => global.AssemblyResolveEventHandler(this, otherCulture));
        }
    }
}
