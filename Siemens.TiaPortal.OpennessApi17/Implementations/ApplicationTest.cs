/*
 * Wraps a TIA Portal Openness application test case so callers can read its name, save it to a
 * .TAT file, bind it to a PLC for execution, and delete it. Engineering and non-recoverable errors
 * raised by the Openness calls are rethrown as OpennessAccessException carrying the trimmed
 * message, while file-system errors and argument checks propagate unchanged. SetScope resolves the
 * PLC software by walking every device of the test case's parent project before it calls the test
 * case's own SetScope.
 */
using System;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;
using System.Diagnostics;

using log4net;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class ApplicationTest : BaseScripting, IApplicationTest
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TestCase _applicationTestCase;
        #endregion

        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(ApplicationTest));
        internal ApplicationTest(TestCase applicationTestCase) : base(applicationTestCase)
        {
            // The base constructor has already run with the same reference, so this check guards
            // only the field that the methods below use.
            _applicationTestCase = applicationTestCase ?? throw new ArgumentNullException(nameof(applicationTestCase));
        }
        #endregion

        #region PUBLIC PROPERTY
        public string GetName()
        {
            try
            {
                return _applicationTestCase.Name;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
   
        /// <summary>
        /// Builds the target path from the directory, no group folder, the test case name and the
        /// TAT extension, removes any file already there, makes sure the directory exists, then
        /// returns whatever SaveToFile reports.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
            const string extension = "TAT";

            string fullPath = BasicHelper.BuildPath(targetDirectoryPath,
                null,
                _applicationTestCase.Name,
                extension);
            // Delete existing file if already there, otherwise saving throws an exception
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            // Creating a directory that already exists does not fail, so repeated exports into one
            // folder work; this call and the delete above sit outside the try, so their I/O
            // exceptions reach the caller unwrapped.
            System.IO.Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));

            try
            {
                // Only failures from SaveToFile and the name reads inside this try are translated
                // to OpennessAccessException.
                bool result = _applicationTestCase.SaveToFile(new FileInfo(fullPath));
                _log.Info("Application Test: " + _applicationTestCase.Name + " exported successfully");
                return result;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                           ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        public void SetScope(string plcName, string instanceName,
            TestExecutionMode executionMode)
        {
            try
            {
                ProjectBase project = BasicHelper.GetParentProject(_applicationTestCase);
                PlcSoftware plcSoftware = null;

                // The loop has no break, so every device is searched; if several devices contain a
                // match, the PLC software from the last one wins, and a later device without a
                // match leaves an earlier result in place.
                foreach (Device device in project.Devices)
                {
                    DeviceItem deviceItem = BasicHelper.GetDeviceByName(plcName, device.DeviceItems);
                    if (deviceItem != null)
                    {
                        plcSoftware = BasicHelper.GetPlcSoftware(deviceItem);
                    }
                    
                }

                // Stops before any scope change when no device yielded PLC software for plcName,
                // logging the same text that the exception carries.
                if (plcSoftware == null)
                {
                    _log.Error("PLC with the name: " + plcName + " could not be found");
                    throw new OpennessAccessException("PLC with the name: " + plcName + " could not be found");
                }
                
                Engineering.TestSuite.ApplicationTest.ExecutionMode executionModeLib;

                // For example, ExternallyManagedPLCSIMInstance becomes Offline. The mapping runs
                // even when instanceName is null, so an undefined mode throws
                // ArgumentOutOfRangeException although the one-argument SetScope would not use it;
                // that exception is not matched by the engineering-exception filter below.
                switch (executionMode)
                {
                    case TestExecutionMode.SystemManagedPLCSIMInstance:
                        executionModeLib = ExecutionMode.Online;
                        break;
                    case TestExecutionMode.ExternallyManagedPLCSIMInstance:
                        executionModeLib = ExecutionMode.Offline;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(executionMode),
                            executionMode, null);
                }

                // A null instance name selects the overload that takes only the PLC software, so
                // executionMode has no effect in that case.
                if (instanceName != null && plcSoftware!= null)
                {
                    _applicationTestCase.SetScope(plcSoftware, instanceName, executionModeLib);
                }
                else
                {
                    _applicationTestCase.SetScope(plcSoftware);
                }
                _log.Info("Scope successfully set to PLC: " + plcName);
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                           ex is Engineering.NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Dispose is reached only if Delete returns normally; a failed delete leaves this wrapper
        /// undisposed.
        /// </summary>
        protected override void InnerDelete()
        {
            _applicationTestCase.Delete();
            Dispose();
        }
        #endregion
    }
}
