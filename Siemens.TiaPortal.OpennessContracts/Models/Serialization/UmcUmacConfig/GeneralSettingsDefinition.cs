/*
 * General import options for the UMC/UMAC configuration: flags to delete existing project users,
 * UMC groups, UMC users or custom roles before import, an overwrite flag, and two username and
 * password pairs held as strings.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig
{
    public class GeneralSettingsDefinition
    {
        public bool DeleteProjectUsersBeforeImporting { get; set; }
        public bool DeleteUmcUserGroupsBeforeImporting { get; set; }
        public bool DeleteUmcUsersBeforeImporting { get; set; }
        public bool DeleteCustomRolesBeforeImporting { get; set; }
        public bool OverwriteConfiguration { get; set; }

        public string UmcServerUsername { get; set; }
        public string UmcServerPassword { get; set; }
        public string ProtectorProjectUsername { get; set; }
        public string ProtectorProjectPassword { get; set; }
    }
}
