using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Encrypts the passwords of a user management configuration (UMC server, project protector
    /// and project users) with AES under a key derived from a secret, and decrypts them again. The
    /// file keeps the salt, the initialization vector and a hash of the key.
    /// </summary>
    internal static class CryptoHelper
    {
        private const int Iterations = 100000;

        /// <summary>
        /// Encrypts the configuration file in place and returns the SHA256 value it keeps of the key.
        /// </summary>
        internal static string EncryptConfig(string path, string secret)
        {
            UmcUmacConfiguration configuration = UmcUmacHelper.Read(path);
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            byte[] key = DeriveKey(secret, salt);
            configuration.CryptoInfo = new CryptoInfo
            {
                Salt = Convert.ToBase64String(salt),
                InitializationVector = Convert.ToBase64String(iv),
                HashedSecret = Convert.ToBase64String(SHA256.HashData(key))
            };
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                Transform(configuration, text => Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv)));
            }
            UmcUmacHelper.Write(path, configuration);
            return configuration.CryptoInfo.HashedSecret;
        }

        /// <summary>
        /// Gives the configuration with its passwords in clear text; an encrypted one needs the
        /// secret it was encrypted with.
        /// </summary>
        internal static UmcUmacConfiguration Decrypt(UmcUmacConfiguration configuration, string secret)
        {
            CryptoInfo info = configuration.CryptoInfo;
            if (string.IsNullOrEmpty(info?.HashedSecret))
            {
                return configuration;
            }
            if (string.IsNullOrEmpty(secret))
            {
                throw new OpennessAccessException("The configuration is encrypted and no secret was given.");
            }
            byte[] key = DeriveKey(secret, Convert.FromBase64String(info.Salt));
            if (Convert.ToBase64String(SHA256.HashData(key)) != info.HashedSecret)
            {
                throw new OpennessAccessException("The secret does not fit the configuration.");
            }
            byte[] iv = Convert.FromBase64String(info.InitializationVector);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                Transform(configuration, text => Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), iv)));
            }
            return configuration;
        }

        private static byte[] DeriveKey(string secret, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }

        private static void Transform(UmcUmacConfiguration configuration, Func<string, string> transform)
        {
            Func<string, string> apply = text => string.IsNullOrEmpty(text) ? text : transform(text);
            configuration.GeneralSettings.UmcServerPassword = apply(configuration.GeneralSettings.UmcServerPassword);
            configuration.GeneralSettings.ProtectorProjectPassword = apply(configuration.GeneralSettings.ProtectorProjectPassword);
            foreach (var user in configuration.ImportConfig.ProjectUsers.Values.ToList())
            {
                user.Password = apply(user.Password);
            }
        }
    }
}
