/*
 * Scope of UMAC credentials, project or global, as used by SetUmacCredentials and Credentials.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum UmacUserMode
    {
        Project = 0,
        Global = 1
    }
}
