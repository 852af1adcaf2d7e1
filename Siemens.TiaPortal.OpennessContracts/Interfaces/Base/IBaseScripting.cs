namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Represents the interface for a base scripting instance
    /// </summary>
    public interface IBaseScripting : IGetProperties
    {
        /// <summary>
        /// Gets the value of the property with specified name
        /// </summary>
        /// <param name="name">Property name</param>
        /// <returns>Property value</returns>
        string GetProperty(string name);

        /// <summary>
        /// Sets the value of the property with specified name
        /// </summary>
        /// <param name="name">Property name</param>
        /// <param name="value">Property value</param>
        /// <returns>True on success</returns>
        bool SetProperty(string name, object value);
    }
}
