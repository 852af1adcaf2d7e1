namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    /// <summary>
    /// Represents a global object containing name only necessary to uniquely identify a global library.
    /// </summary>
    public interface IGlobalLibraryInfo : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Name only, which is enough to identify the library.
        /// </summary>
        string GetName();
    }
}
