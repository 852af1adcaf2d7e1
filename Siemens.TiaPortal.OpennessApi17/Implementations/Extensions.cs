using System.Text.RegularExpressions;
using Siemens.Engineering.HW;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    internal static class Extensions
    {
        private static readonly Regex OrderNumber = new Regex(@"^OrderNumber:(?<order>[^/]+)/V(?<version>\d+(\.\d+)*)$");

        /// <summary>
        /// True when the item's type identifier names an order number and a firmware version, as
        /// "OrderNumber:6ES7 516-3AN02-0AB0/V2.9".
        /// </summary>
        internal static bool HasValidOrderNumber(DeviceItem deviceItem)
        {
            return OrderNumber.IsMatch(deviceItem.TypeIdentifier ?? string.Empty);
        }

        internal static Match SplitOrderNumber(string typeIdentifier)
        {
            return OrderNumber.Match(typeIdentifier ?? string.Empty);
        }
    }
}
