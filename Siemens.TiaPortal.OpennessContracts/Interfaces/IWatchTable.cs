using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a watch table
    /// </summary>
    public interface IWatchTable : IPlcDataBase
    {
        /// <summary>
        /// Checks if the watch table is consistent
        /// </summary>
        /// <returns>True if the watch table is consistent</returns>
        bool IsConsistent();
    }
}
