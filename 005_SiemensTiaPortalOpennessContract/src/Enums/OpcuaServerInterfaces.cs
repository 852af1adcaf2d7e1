namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum OpcuaServerInterfaces
    {
        /// <summary>
        /// Choice of OPC UA server interface.
        /// </summary>
        StandardSIMATIC = 0,
        UserDefined = 1
    }
}
