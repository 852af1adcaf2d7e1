/*
 * Root of the UMC/UMAC configuration, joining general settings, import content and crypto values.
 * The constructor creates all three, so nested properties can be set immediately.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig
{
    public class UmcUmacConfiguration
    {
        public UmcUmacConfiguration()
        {
            GeneralSettings = new GeneralSettingsDefinition();
            ImportConfig = new ImportConfigDefinition();
            CryptoInfo = new CryptoInfo();
        }

        public GeneralSettingsDefinition GeneralSettings { get; set; }

        public ImportConfigDefinition ImportConfig { get; set; }

        public CryptoInfo CryptoInfo { get; set; }
    }
}
