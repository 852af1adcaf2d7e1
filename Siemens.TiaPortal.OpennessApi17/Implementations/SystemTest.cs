/*
 * Wraps a TIA Portal Openness system test case, offering its name, export to a .TST file, and
 * binding to an OPC UA server as its test scope. Openness engineering and non-recoverable errors
 * are rethrown as OpennessAccessException with the trimmed message, and in Export and SetScope
 * they are also logged first. Deleting through this wrapper does not remove the test case; it only
 * logs a warning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Siemens.Engineering.TestSuite.SystemTest;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Diagnostics;
using log4net;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class SystemTest : BaseScripting, ISystemTest
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SystemTestCase _systemTestCase;


        #endregion

        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(SystemTest));
        internal SystemTest(SystemTestCase systemTestCase) : base(systemTestCase)
        {
            // The base constructor has already received the same reference, so this check protects
            // only the field used by the methods below.
            _systemTestCase = systemTestCase ?? throw new ArgumentNullException(nameof(systemTestCase));

        }
        #endregion

        #region PUBLIC PROPERTY
        public string GetName()
        {
            try
            {
                return _systemTestCase.Name;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Builds the path from the directory, no group folder, the test case name and the TST
        /// extension, removes any existing file, ensures the directory, then saves and returns
        /// SaveToFile's result.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
            const string extension = "TST";

            string fullPath = BasicHelper.BuildPath(targetDirectoryPath,
                null,
                _systemTestCase.Name,
                extension);
            // Delete existing file if already there, otherwise saving throws an exception
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            // This call and the delete above are outside the try, so an I/O failure in either
            // surfaces as its own exception rather than as an OpennessAccessException.
            System.IO.Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));

            try
            {
                bool result = _systemTestCase.SaveToFile(new FileInfo(fullPath));
                _log.Info("System Test: " + _systemTestCase.Name + " exported successfully");                
                return result;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public void SetScope(string opcuaServerAddress,
            OpcuaServerInterfaces opcuaServerInterfaceType,
            [Optional] string opcuaServerInterfaceFolderPath)
        {
            try
            {
                ServerInterfaces serverInterfaceLib;
                // StandardSIMATIC maps to the Symbolic server interface and UserDefined to
                // Numeric; any other value throws ArgumentOutOfRangeException, which the
                // engineering-exception filter below does not catch.
                switch (opcuaServerInterfaceType)
                {
                    case OpcuaServerInterfaces.StandardSIMATIC:
                        serverInterfaceLib = ServerInterfaces.Symbolic;
                        break;
                    case OpcuaServerInterfaces.UserDefined:
                        serverInterfaceLib = ServerInterfaces.Numeric;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(opcuaServerInterfaceType),
                            opcuaServerInterfaceType, null);
                }
                
                // When the optional folder path is null, the two-argument overload is used and no
                // interface folder is passed; otherwise the path is wrapped in a DirectoryInfo
                // without checking that it exists.
                if (opcuaServerInterfaceFolderPath != null)
                    {
                        _systemTestCase.SetScope(opcuaServerAddress,
                            serverInterfaceLib,
                            new DirectoryInfo(opcuaServerInterfaceFolderPath));
                    }
                else
                {
                    _systemTestCase.SetScope(opcuaServerAddress, serverInterfaceLib);
                }
                _log.Info("scope successfully set to the OPC UA address: " + opcuaServerAddress);
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                _log.Error("  " + ex.Message?.Trim());
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Neither Delete nor Dispose is called here, unlike the other wrappers, so the test case
        /// stays in the project and the wrapper stays undisposed.
        /// </summary>
        protected override void InnerDelete()
        {
             _log.Warn("System Test: "+_systemTestCase.Name + " can not be deleted");
         }
        #endregion


    }
}
