namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    /// <summary>
    /// Represents a tag of a PLC tag table
    /// </summary>
    public interface IPlcTag : IPlcDataBase, IBaseScripting, IGetProperties
    {
    }
}
