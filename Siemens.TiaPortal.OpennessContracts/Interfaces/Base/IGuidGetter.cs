namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Represents the interface to get guid properties.
    /// </summary>
    public interface IGuidGetter
    {
        /// <summary>
        /// Gets the type GUID.
        /// </summary>
        /// <returns>e.g. DB instance: DF0B5BBE-05E6-4F60-8592-0D86D4522F2D</returns>
        string GetTypeGuid();

        /// <summary>
        /// Gets the type version GUID.
        /// </summary>
        /// <remarks>
        /// Value changes if the instance has been compiled.
        /// </remarks>
        /// <returns>e.g. DB instance: A19E522E-BF14-49E8-9091-25C9D2BC70DB</returns>
        string GetTypeVersionGuid();
    }
}
