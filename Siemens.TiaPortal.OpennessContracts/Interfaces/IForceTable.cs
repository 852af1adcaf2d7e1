namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    /// <summary>
    /// A force table shares the data base members of tag tables and the property access of other
    /// objects.
    /// </summary>
    public interface IForceTable : IPlcDataBase, IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Information whether the force table is consistent to the PLC structure.
        /// </summary>
        /// <returns></returns>
        bool IsConsistent();
    }
}
