/*
 * Two kinds of OPC UA server interface, with the standard one as the zero default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum OpcuaServerInterfaces
    {
        StandardSIMATIC = 0,
        UserDefined = 1
    }
}
