using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a history server
    /// </summary>
    public interface IProjectServer : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Gets the host URL.
        /// </summary>
        /// <returns>URL as string.</returns>
        string GetHost();

        /// <summary>
        /// Gets the port number of the host URL.
        /// </summary>
        /// <returns>Port number.</returns>
        int GetPort();

        /// <summary>
        /// Gets the server name of the host URL.
        /// </summary>
        /// <returns>Server name.</returns>
        string GetServerName();

        /// <summary>
        /// Prints out a project server info with host URL, port number, and server name.
        /// </summary>
        void PrintInfo();
    }
}
