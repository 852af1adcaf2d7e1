using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a system test
    /// </summary>
    public interface ISystemTest : IBaseScripting
    {
        /// <summary>
        /// Gets the name of the system test.
        /// </summary>
        /// <returns>The name</returns>
        string GetName();

        /// <summary>
        /// Exports the system test to a specified target directory
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path.</param>
        /// <returns>On success true</returns>
        bool Export(string targetDirectoryPath);

        /// <summary>
        /// To mark variables within the system test, the system test has to know
        /// about the desired scope in advance. This can be set here.
        /// </summary>
        /// <param name="opcuaServerAddress">Path of the UA server</param>
        /// <param name="opcuaServerInterfaceType">Type of the interface, folder or type</param>
        /// <param name="opcuaServerInterfaceFolderPath">Path of the interface folder on the UA server</param>
        void SetScope(string opcuaServerAddress, OpcuaServerInterfaces opcuaServerInterfaceType,
            string opcuaServerInterfaceFolderPath);
    }
}
