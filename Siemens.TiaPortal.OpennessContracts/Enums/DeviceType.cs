/*
 * Distinguishes PLC, HMI and other devices, with PLC as the zero default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum DeviceType
    {
        PLC = 0,
        HMI = 1,
        Device = 2
    }
}
