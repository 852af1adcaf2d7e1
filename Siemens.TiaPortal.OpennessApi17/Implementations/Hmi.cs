/*
 * Wraps one HMI DeviceItem so scripts can rename-check, compile, open and upgrade it through the
 * IHmi contract. Most methods first climb the Parent chain from the item until they reach the
 * owning Device, then act on that device. Hardware compilation compiles the Device itself, while
 * software compilation looks up the HMI runtime target in the device's SoftwareContainer and
 * compiles that. Both compile paths log the messages CompilerHelper extracts and return false on
 * failure instead of throwing. Upgrading hands each device item with a valid order number to
 * HwUpgrader. Engineering exceptions elsewhere are rethrown as OpennessAccessException with a
 * trimmed message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{

    /// <summary>
    /// The HMI implementation of the version 17.0.X.Y of the application programming interface. </summary>
    /// <remarks> 
    /// 
    /// This class can't be inherited and has no public constructor. Is is completely managed by the TIA Portal.
    /// <br> For the proper methods, please have a look at <see cref="IHmi"/>.</br> 
    /// </remarks>
    public sealed class Hmi : BaseScripting, IHmi
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _hmi;

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Hmi));

        #endregion

        #region Constructors

        /// <summary>
        /// Rejects null up front because every method dereferences _hmi.
        /// </summary>
        internal Hmi(DeviceItem hmi)
            : base(hmi)
        {
            if (hmi == null)
                throw new ArgumentNullException(nameof(hmi));

            _hmi = hmi;
        }

        #endregion

        #region Methods


        /// <summary>
        /// Returning null gives this remotable object an unlimited lease, so it is not collected
        /// while a client still holds a proxy.
        /// </summary>
        [System.Security.SecurityCritical]
        public override System.Object InitializeLifetimeService()
        {
            return null;
        }

        public string GetName()
        {
            try
            {
                return _hmi.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public void OpenDeviceEditor()
        {
            try
            {
                var parent = (IEngineeringObject)_hmi;
                // Each step casts to IEngineeringInstance to read Parent, moving one level up
                // until the Device is reached.
                while (!(parent is Device))
                {
                    parent = ((IEngineeringInstance)parent).Parent;
                }
                var device = parent as Device;
                device.ShowInEditor(View.Device);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// The parent climb runs outside any try, so an engineering exception there reaches the
        /// caller unwrapped. Any exception from Compile is logged and turns into false.
        /// </summary>
        public bool CompileHardware()
        {
            var parent = (IEngineeringObject)_hmi;
            var warningErrorSuccessList = new List<string>();
            var compilerHelper = new CompilerHelper();
            while (!(parent is Device))
            {
                parent = ((IEngineeringInstance)parent).Parent;
            }

            _log.Info("Compile the HMI. Result:");
            var device = parent as Device;
            var compilable = device.GetService<ICompilable>();

            CompilerResult result;
            try
            {
                result = compilable.Compile();
            }
            catch (Exception exp)
            {
              _log.Error("ERROR: Compile failed with the following message: " + exp.ToString());
                return false;
            }

            if (result.Messages != null && result.Messages.Count > 0)
            {
                // Messages are gathered as warnings, then errors, then successes. Distinct removes
                // repeated texts, so identical text in two categories is logged only once, at its
                // first position.
                List<string> warnings = compilerHelper.GetCompilerMessages(result, "Warning");
                List<string> errors = compilerHelper.GetCompilerMessages(result, "Error");
                List<string> successes = compilerHelper.GetCompilerMessages(result, "Success");
                warningErrorSuccessList.AddRange(warnings);
                warningErrorSuccessList.AddRange(errors);
                warningErrorSuccessList.AddRange(successes);
                warningErrorSuccessList = warningErrorSuccessList.Distinct().ToList();
            }

            foreach (var message in warningErrorSuccessList)
            {
               _log.Info(message ?? "");
            }

            // True when the messages the helper read hold no error.
            return !compilerHelper.IsCompileFailed();
        }

        /// <summary>
        /// Returns false after a warning when the device has no HMI software target.
        /// </summary>
        public bool CompileSoftware()
        {
            try
            {
                var parent = (IEngineeringObject)_hmi;
                while (!(parent is Device))
                {
                    parent = ((IEngineeringInstance)parent).Parent;
                }
                var device = parent as Device;
                var hmiTarget = GetHmiTarget(device);
                if (hmiTarget != null)
                {
                    return CompileHmiTarget(hmiTarget);
                }

                _log.Warn(" Device " + _hmi.Name + " has not compiler service available");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return false;
        }

        /// <summary>
        /// Does nothing but log a warning when no device item has a valid order number.
        /// </summary>
        public void UpgradeHardware(bool full)
        {
            List<DeviceItem> deviceItemsWithValidOrderNumbers = GetDeviceItemsWithValidOrderNumbers();

            if (deviceItemsWithValidOrderNumbers.Count <= 0)
            {
                _log.Warn("Type identifier for the HMI: " + _hmi.Name + " could not be found, Upgrade not possible");
                return;
            }

            var upgradeHw = new HwUpgrader();

            foreach (var deviceItem in deviceItemsWithValidOrderNumbers)
            {
                if (full) // firmware and device version; otherwise firmware only
                {
                    upgradeHw.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                }
                else
                {
                    upgradeHw.UpgradeHardwareFirmwareOnly(deviceItem);
                }
            }
        }

        #endregion

        #region Helper

        /// <summary>
        /// Only the device's direct DeviceItems are checked; nested items are not visited.
        /// </summary>
        private List<DeviceItem> GetDeviceItemsWithValidOrderNumbers()
        {
            var returnList = new List<DeviceItem>();
            try
            {
                var parent = (IEngineeringObject)_hmi;
                while (!(parent is Device))
                {
                    parent = ((IEngineeringInstance)parent).Parent;
                }
                var device = parent as Device;
                foreach (var item in device.DeviceItems)
                {
                    if (Extensions.HasValidOrderNumber(item))
                    {
                        returnList.Add(item);
                    }
                }
                return returnList;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Stops at the first device item that offers a SoftwareContainer. If that software is not
        /// an HmiTarget, the result is null without checking later items.
        /// </summary>
        private HmiTarget GetHmiTarget(Device device)
        {
            foreach (var deviceItem in device.DeviceItems)
            {
                var swContainer = deviceItem.GetService<SoftwareContainer>();
                if (swContainer != null)
                {
                    return swContainer.Software as HmiTarget;
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the same compile, collect and log steps as CompileHardware, but runs the
        /// ICompilable service of the HMI target instead of the device.
        /// </summary>
        private bool CompileHmiTarget(HmiTarget hmiTarget)
        {
            if (hmiTarget != null)
            {
                _log.Info("Compile the HMI Target. Result:");

                var warningErrorSuccessList = new List<string>();
                var compilerHelper = new CompilerHelper();

                var service = hmiTarget.GetService<ICompilable>();
                CompilerResult result;
                try
                {
                    // Any exception here is logged and yields false, unlike CompileSoftware, which
                    // wraps engineering exceptions.
                    result = service.Compile();
                }
                catch (Exception exp)
                {
                  _log.Error("ERROR: Compile failed with the following message: " + exp.ToString());
                    return false;
                }

                if (result.Messages != null && result.Messages.Count > 0)
                {
                    List<string> warnings = compilerHelper.GetCompilerMessages(result, "Warning");
                    List<string> errors = compilerHelper.GetCompilerMessages(result, "Error");
                    List<string> successes = compilerHelper.GetCompilerMessages(result, "Success");
                    warningErrorSuccessList.AddRange(warnings);
                    warningErrorSuccessList.AddRange(errors);
                    warningErrorSuccessList.AddRange(successes);
                    warningErrorSuccessList = warningErrorSuccessList.Distinct().ToList();
                }

                foreach (var message in warningErrorSuccessList)
                {
                   _log.Info(message ?? "");
                }

                return !compilerHelper.IsCompileFailed();
            }
            // Reached only for a null target.
            return false;
        }

        #endregion       
    }
}
