/*
 * Contract for an HMI device: its name, device editor, software and hardware compiles returning
 * success flags, and hardware upgrade.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Base;

    public interface IHmi : IBaseScripting, IGetProperties
    {
        string GetName();
        void OpenDeviceEditor();
        bool CompileSoftware();
        bool CompileHardware();
        void UpgradeHardware(bool fullUpgrade);
    }
}
