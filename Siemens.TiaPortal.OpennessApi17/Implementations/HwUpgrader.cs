/*
 * Upgrades a device item by reading the order number and firmware version out of its own type
 * identifier and out of each available one. It picks the highest candidate and changes the item's
 * type to it. Items whose identifier does not fit the pattern are left alone, and a failed change
 * is only logged.
 */
using System;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Changes a device item to a newer type among those its catalog entry offers.
    /// </summary>
    internal sealed class HwUpgrader
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(HwUpgrader));

        /// <summary>
        /// Keeps the order number and takes its highest firmware version.
        /// </summary>
        public void UpgradeHardwareFirmwareOnly(DeviceItem deviceItem)
        {
            Upgrade(deviceItem, true);
        }

        /// <summary>
        /// Takes the highest firmware version of the newest order number.
        /// </summary>
        public void UpgradeHardwareFirmwareAndDeviceVersion(DeviceItem deviceItem)
        {
            Upgrade(deviceItem, false);
        }

        private void Upgrade(DeviceItem deviceItem, bool firmwareOnly)
        {
            if (!Extensions.HasValidOrderNumber(deviceItem))
            {
                return;
            }
            var current = Extensions.SplitOrderNumber(deviceItem.TypeIdentifier);
            // Order numbers sort ordinally and versions numerically, so V2.10 follows V2.9. With
            // the current 6ES7 516-3AN01-0AB0/V2.8 and the candidates AN01/V2.9 and AN02/V1.0,
            // firmware-only picks AN01/V2.9 and the full upgrade picks AN02/V1.0.
            var target = deviceItem.AvailableTypeIdentifiers
                .Select(Extensions.SplitOrderNumber)
                .Where(m => m.Success && (!firmwareOnly || m.Groups["order"].Value == current.Groups["order"].Value))
                .OrderBy(m => m.Groups["order"].Value, StringComparer.Ordinal)
                .ThenBy(m => Version.Parse(m.Groups["version"].Value))
                .LastOrDefault();
            // An unchanged order number needs a strictly higher version. A different order number
            // can only sort above the current one, and it is always taken.
            if (target == null || (target.Groups["order"].Value == current.Groups["order"].Value
                                   && Version.Parse(target.Groups["version"].Value) <= Version.Parse(current.Groups["version"].Value)))
            {
                _log.Info("No newer hardware available for: " + deviceItem.Name);
                return;
            }
            try
            {
                deviceItem.ChangeType(target.Value);
                _log.Info("Upgraded " + deviceItem.Name + " to " + target.Value);
            }
            catch (EngineeringException ex)
            {
                // The error is logged and not rethrown, so the caller goes on with the next item.
                _log.Error("ERROR: Upgrading " + deviceItem.Name + " failed: " + ex.Message);
            }
        }
    }
}
