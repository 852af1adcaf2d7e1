/*
 * Keeps three strings together: a salt, an initialization vector and a hashed secret.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig
{
    public class CryptoInfo
    {
        public string Salt { get; set; }
        public string InitializationVector { get; set; }
        public string HashedSecret { get; set; }
    }
}
