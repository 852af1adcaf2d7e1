using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Represents the interface to get the available properties of an instance
    /// </summary>
    public interface IGetProperties
    {
        /// <summary>
        /// Lists the available properties of the instance
        /// </summary>
        /// <returns>List of available properties</returns>
        IReadOnlyList<string> GetProperties();
    }
}
