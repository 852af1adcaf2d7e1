namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for a product if available
    /// </summary>
    public interface IProduct
    {
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        string GetName();

        /// <summary>
        /// Gets the release information.
        /// </summary>
        string GetRelease();

        /// <summary>
        /// Gets the product version.
        /// </summary>
        string GetVersion();
    }
}
