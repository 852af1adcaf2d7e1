/*
 * Converts ApiLevel values into a System.Version or a display string, each through a switch over
 * the known levels.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    using System;

    public static class ExtensionMethods
    {
        /// <summary>
        /// Maps each level to major.minor, so V15_1 gives 15.1 and V16 gives 16.0. None and any
        /// undefined cast value throw ArgumentOutOfRangeException, so callers check for None first.
        /// </summary>
        public static Version ToVersion(this ApiLevel apiLevel)
        {
            switch (apiLevel)
            {
                case ApiLevel.V15_1: return new Version(15, 1);
                case ApiLevel.V16:  return new Version(16, 0);
                case ApiLevel.V17:  return new Version(17, 0);
                case ApiLevel.V18:  return new Version(18, 0);
                case ApiLevel.V19:  return new Version(19, 0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiLevel), apiLevel, null);
            }
        }

        /// <summary>
        /// Unlike ToVersion, this accepts None and returns n/a; only values outside the enum throw.
        /// </summary>
        public static string ToFriendlyName(this ApiLevel apiLevel)
        {
            switch (apiLevel)
            {
                case ApiLevel.V15_1: return "V15.1";
                case ApiLevel.V16:  return "V16";
                case ApiLevel.V17:  return "V17";
                case ApiLevel.V18:  return "V18";
                case ApiLevel.V19:  return "V19";
                case ApiLevel.None: return "n/a";
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiLevel), apiLevel, null);
            }
        }
    }
}
