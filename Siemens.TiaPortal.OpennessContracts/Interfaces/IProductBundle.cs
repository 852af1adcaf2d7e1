using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a product bundle if available
    /// </summary>
    public interface IProductBundle
    {
        /// <summary>
        /// Gets the title of the product bundle.
        /// </summary>
        string GetTitle();

        /// <summary>
        /// Gets the release information.
        /// </summary>
        string GetRelease();

        /// <summary>
        /// Gets the list of provided products by the bundle.
        /// </summary>
        IReadOnlyList<IProduct> GetProducts();
    }
}
