namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents an external source object.
    /// Documentation on external source files is available in component SOFTNET-TIA-Other.
    /// It is located at path '$(InstallationPath)\Components\SIMATIC\TIA_Portal_Openness_VXX\Documentation\EN\openness_general_integration.chm' and titled 'External source files REST API documentation'.
    /// </summary>
    public interface IExternalSource
    {
        /// <summary>
        /// Get the friendly name of the external source object.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Create the blocks contained in the external source.
        /// Depends on parent PLC being offline.
        /// </summary>
        void BlockGen();
    }
}
