/*
 * Moves the project's user management between TIA Portal and an indented JSON file. Import reads
 * and decrypts the file, optionally empties whole collections according to the general settings,
 * then creates custom roles, project users, UMC user groups and UMC users in that order. For each
 * name, Keep decides whether an existing entry stays or is replaced. Export walks the same four
 * collections into a fresh configuration and writes it. Device function rights move between the
 * file's nested per-device dictionaries and flat slash-separated right strings, which DeviceRights
 * builds and Export splits again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using static Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig.ImportConfigDefinition;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Imports the project's user management (custom roles, project users, UMC user groups and
    /// users) from a configuration file and exports it to one. Device function rights are kept
    /// with the role's rights as "PLCs/device/right", "HMIs/..." and "Devices/...".
    /// </summary>
    internal sealed class UmcUmacHelper
    {
        /// <summary>
        /// Shared by Read and Write. WriteIndented only affects the output of Write; Read accepts
        /// any formatting.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly ILog _log = LogManager.GetLogger(typeof(UmcUmacHelper));

        /// <summary>
        /// The collaborators are stored as given. Import and Export use the two configurators, and
        /// the project only for its name in log messages.
        /// </summary>
        private readonly UmacConfigurator _umacConfigurator;

        private readonly UmcServerConfigurator _serverConfigurator;

        private readonly ProjectBase _project;

        internal UmcUmacHelper(UmacConfigurator umacConfigurator, UmcServerConfigurator serverConfigurator, ProjectBase project)
        {
            _umacConfigurator = umacConfigurator;
            _serverConfigurator = serverConfigurator;
            _project = project;
        }

        internal static UmcUmacConfiguration Read(string path)
        {
            return JsonSerializer.Deserialize<UmcUmacConfiguration>(File.ReadAllText(path), JsonOptions);
        }

        internal static void Write(string path, UmcUmacConfiguration configuration)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(configuration, JsonOptions));
        }

        /// <summary>
        /// Imports the configuration; an encrypted one needs its secret. Existing entries are
        /// replaced only with OverwriteConfiguration.
        /// </summary>
        internal void Import(string path, string secret)
        {
            // Read runs before decryption, so the file must deserialize as a UmcUmacConfiguration
            // even when encrypted. CryptoHelper.Decrypt then gets that object together with the
            // secret.
            UmcUmacConfiguration configuration = CryptoHelper.Decrypt(Read(path), secret);
            GeneralSettingsDefinition settings = configuration.GeneralSettings;
            ImportConfigDefinition import = configuration.ImportConfig;
            // All deletions happen before any creation. With a delete flag set, that collection is
            // emptied and each imported name is created fresh, whatever OverwriteConfiguration
            // says.
            Clear(_umacConfigurator.ProjectUsers, settings.DeleteProjectUsersBeforeImporting);
            Clear(_umacConfigurator.CustomRoles, settings.DeleteCustomRolesBeforeImporting);
            Clear(_serverConfigurator.UserGroups, settings.DeleteUmcUserGroupsBeforeImporting);
            Clear(_serverConfigurator.Users, settings.DeleteUmcUsersBeforeImporting);
            foreach (var role in import.CustomRoles)
            {
                // Keep returns true when the role exists and overwrite is off; the role is then
                // left untouched, including its comment and rights.
                if (Keep(_umacConfigurator.CustomRoles.Find(role.Key), settings.OverwriteConfiguration))
                {
                    continue;
                }
                UmacRole created = _umacConfigurator.CustomRoles.Create(role.Key);
                created.Comment = role.Value.Comment;
                // Device rights are flattened and appended after the engineering rights. For
                // example, a PLCs entry PLC_1 with right R becomes "PLCs/PLC_1/R".
                created.Rights = role.Value.EngineeringFunctionRights
                    .Concat(DeviceRights("PLCs", role.Value.DeviceFunctionRights.PLCs))
                    .Concat(DeviceRights("HMIs", role.Value.DeviceFunctionRights.HMIs))
                    .Concat(DeviceRights("Devices", role.Value.DeviceFunctionRights.Devices)).ToList();
            }
            foreach (var user in import.ProjectUsers)
            {
                if (!Keep(_umacConfigurator.ProjectUsers.Find(user.Key), settings.OverwriteConfiguration))
                {
                    // The password is passed in as a SecureString, and the role names from the
                    // file are assigned directly as the user's rights.
                    _umacConfigurator.ProjectUsers.Create(user.Key, BasicHelper.ToSecureString(user.Value.Password)).Rights = user.Value.Roles;
                }
            }
            foreach (var group in import.UmcUserGroups)
            {
                if (!Keep(_serverConfigurator.UserGroups.Find(group.Key), settings.OverwriteConfiguration))
                {
                    _serverConfigurator.UserGroups.Create(group.Key).Rights = group.Value.Roles;
                }
            }
            foreach (var user in import.UmcUsers)
            {
                if (!Keep(_serverConfigurator.Users.Find(user.Key), settings.OverwriteConfiguration))
                {
                    // UMC users are created from the name alone; only their roles are set.
                    _serverConfigurator.Users.Create(user.Key).Rights = user.Value.Roles;
                }
            }
            _log.Info("User management imported into " + _project.Name);
        }

        /// <summary>
        /// Writes the project's roles, users, UMC user groups and users; passwords are not exported.
        /// </summary>
        internal void Export(string path)
        {
            var configuration = new UmcUmacConfiguration();
            ImportConfigDefinition export = configuration.ImportConfig;
            foreach (UmacRole role in _umacConfigurator.CustomRoles)
            {
                var definition = new CustomRoleDefinition { Comment = role.Comment };
                foreach (string right in role.Rights)
                {
                    // A right that splits into exactly three parts is read as a device right;
                    // anything else is kept as an engineering right. For example, "HMIs/HMI_1/R"
                    // lands in HMIs under key HMI_1 with R added.
                    string[] parts = right.Split('/');
                    if (parts.Length != 3)
                    {
                        definition.EngineeringFunctionRights.Add(right);
                        continue;
                    }
                    // A first part other than PLCs or HMIs goes to the Devices dictionary.
                    var devices = parts[0] == "PLCs" ? definition.DeviceFunctionRights.PLCs
                        : parts[0] == "HMIs" ? definition.DeviceFunctionRights.HMIs : definition.DeviceFunctionRights.Devices;
                    // The per-device entry is created the first time a device appears, so later
                    // rights for the same device are added to it.
                    if (!devices.ContainsKey(parts[1]))
                    {
                        devices[parts[1]] = new UmacDeviceFunctionRights();
                    }
                    devices[parts[1]].AssignedDeviceFunctionRights.Add(parts[2]);
                }
                // Entries are keyed by name, so a later entry with the same name replaces an
                // earlier one.
                export.CustomRoles[role.Name] = definition;
            }
            foreach (UmacUser user in _umacConfigurator.ProjectUsers)
            {
                export.ProjectUsers[user.Name] = new ProjectUserDefinition { Roles = user.Rights.ToList() };
            }
            foreach (UmcUser group in _serverConfigurator.UserGroups)
            {
                export.UmcUserGroups[group.Name] = new UmcUserGroupDefinition { Roles = group.Rights.ToList() };
            }
            foreach (UmcUser user in _serverConfigurator.Users)
            {
                export.UmcUsers[user.Name] = new UmcUserDefinition { Roles = user.Rights.ToList() };
            }
            Write(path, configuration);
            _log.Info("User management exported from " + _project.Name);
        }

        private static void Clear<T>(IEnumerable<T> entries, bool delete) where T : UmacEntry
        {
            // With delete false, nothing is enumerated. With delete true, the entries are first
            // copied to a list, so each Delete works on a snapshot instead of the collection being
            // changed.
            foreach (T entry in (delete ? entries : Enumerable.Empty<T>()).ToList())
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// True when an existing entry stays; with overwrite it is deleted to be created again.
        /// </summary>
        private static bool Keep(UmacEntry existing, bool overwrite)
        {
            // Three cases: no existing entry returns false (create it); an existing entry with
            // overwrite is deleted and returns false (create it again); an existing entry without
            // overwrite returns true (keep it).
            if (existing != null && overwrite)
            {
                existing.Delete();
                return false;
            }
            return existing != null;
        }

        private static IEnumerable<string> DeviceRights(string kind, Dictionary<string, UmacDeviceFunctionRights> devices)
        {
            // Yields one kind/device/right string per assigned right, the same format that Export
            // splits on '/'.
            return devices.SelectMany(d => d.Value.AssignedDeviceFunctionRights.Select(r => kind + "/" + d.Key + "/" + r));
        }
    }
}
