/*
 * Holds UMAC login data: the user name, the password as a SecureString, and the user scope.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.UMAC
{
    using System.Security;
    using OpennessContracts.Enums;

    public class Credentials
    {
        public string UserName { get; set; } 
        public SecureString Password { get; set; }
        public UmacUserMode UserMode { get; set; }
    }
}
