/*
 * Describes the content to import into user management: custom roles, project users, UMC user
 * groups, UMC users and custom device function rights. Each is a dictionary with string keys.
 * Nested classes hold the entries, and roles are referenced by string in lists. Every constructor
 * creates its dictionaries and lists empty, so an unfilled definition can be populated or walked
 * without null checks.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig
{
    using System.Collections.Generic;

    public class ImportConfigDefinition
    {
        public ImportConfigDefinition()
        {
            // These dictionaries use the default string comparer, so keys are case-sensitive. Add
            // with a duplicate key throws ArgumentException, while indexer assignment replaces the
            // existing entry.
            CustomRoles = new Dictionary<string, CustomRoleDefinition>();
            ProjectUsers = new Dictionary<string, ProjectUserDefinition>();
            UmcUserGroups = new Dictionary<string, UmcUserGroupDefinition>();
            UmcUsers = new Dictionary<string, UmcUserDefinition>();
            CustomDeviceFunctionRights = new Dictionary<string, DeviceFunctionRuntimeRight>();
        }

        public Dictionary<string, CustomRoleDefinition> CustomRoles { get; set; }
        public Dictionary<string, ProjectUserDefinition> ProjectUsers { get; set; }
        public Dictionary<string, UmcUserGroupDefinition> UmcUserGroups { get; set; }
        public Dictionary<string, UmcUserDefinition> UmcUsers { get; set; }
        public Dictionary<string, DeviceFunctionRuntimeRight> CustomDeviceFunctionRights { get; set; }

        /// <summary>
        /// A custom role lists engineering rights as strings, plus device rights grouped by device
        /// kind.
        /// </summary>
        public class CustomRoleDefinition
        {
            public CustomRoleDefinition()
            {
                EngineeringFunctionRights = new List<string>();
                DeviceFunctionRights = new DeviceFunctionRights();
            }

            public string Comment { get; set; }

            public List<string> EngineeringFunctionRights { get; set; }

            public DeviceFunctionRights DeviceFunctionRights { get; set; }
        }

        /// <summary>
        /// Splits device rights into PLCs, HMIs and other devices, each dictionary mapping a string
        /// key to the rights assigned there.
        /// </summary>
        public class DeviceFunctionRights
        {
            public DeviceFunctionRights()
            {
                PLCs = new Dictionary<string, UmacDeviceFunctionRights>();
                HMIs = new Dictionary<string, UmacDeviceFunctionRights>();
                Devices = new Dictionary<string, UmacDeviceFunctionRights>();
            }

            public Dictionary<string, UmacDeviceFunctionRights> PLCs { get; set; }
            public Dictionary<string, UmacDeviceFunctionRights> HMIs { get; set; }
            public Dictionary<string, UmacDeviceFunctionRights> Devices { get; set; }
        }

        /// <summary>
        /// A project user carries a password string and the role names it receives.
        /// </summary>
        public class ProjectUserDefinition
        {
            public ProjectUserDefinition() => Roles = new List<string>();

            public string Password { get; set; }

            public List<string> Roles { get; set; }
        }

        /// <summary>
        /// UMC groups and UMC users hold only a role list.
        /// </summary>
        public class UmcUserGroupDefinition
        {
            public UmcUserGroupDefinition() => Roles = new List<string>();

            public List<string> Roles { get; set; }
        }

        public class UmcUserDefinition
        {
            public UmcUserDefinition() => Roles = new List<string>();

            public List<string> Roles { get; set; }
        }

        /// <summary>
        /// A custom runtime right has only a comment and a group string.
        /// </summary>
        public class DeviceFunctionRuntimeRight
        {
            public string Comment { get; set; }
            public string Group { get; set; }
        }

        /// <summary>
        /// The rights assigned for one device, as a list of strings that starts empty.
        /// </summary>
        public class UmacDeviceFunctionRights
        {
            public UmacDeviceFunctionRights() => AssignedDeviceFunctionRights = new List<string>();

            public List<string> AssignedDeviceFunctionRights { get; set; }
        }
    }
}
