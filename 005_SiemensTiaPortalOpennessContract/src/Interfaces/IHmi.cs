namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    public interface IHmi : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// The compile methods report success as a bool.
        /// </summary>
        string GetName();
        void OpenDeviceEditor();
        bool CompileSoftware();
        bool CompileHardware();
        void UpgradeHardware(bool fullUpgrade);
    }
}
