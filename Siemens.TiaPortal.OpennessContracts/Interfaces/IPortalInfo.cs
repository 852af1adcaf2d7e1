using System;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the portal information and should be mandatory in the factory assembly (not implemented).
    /// </summary>
    public interface IPortalInfo
    {
        /// <summary>
        /// Gets the name of the software.
        /// </summary>
        string SoftwareName { get; }

        /// <summary>
        /// The installation version of TIA portal.
        /// </summary>
        ApiLevel UsedApiLevel { get; }

        /// <summary>
        /// Gets the technical version of the software
        /// </summary>
        Version TechnicalVersion { get; }

        /// <summary>
        /// Gets the installation path.
        /// </summary>
        string InstallationPath { get; }

        /// <summary>
        /// Gets the public API version of the installation
        /// </summary>
        Version PublicApiVersion { get; }

        /// <summary>
        /// Gets the library path of the installation (optional)
        /// </summary>
        string LibraryFilePath { get; }
    }
}
