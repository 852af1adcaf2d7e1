namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    /// <summary>
    /// Represents a user constant of a PLC tag table
    /// </summary>
    public interface IUserConstant : IPlcDataBase, IBaseScripting, IGetProperties
    {
    }
}
