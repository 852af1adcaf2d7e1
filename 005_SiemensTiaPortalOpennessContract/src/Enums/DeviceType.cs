namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum DeviceType
    {
        /// <summary>
        /// Device kind matching the PLCs, HMIs and Devices maps.
        /// </summary>
        PLC = 0,
        HMI = 1,
        Device = 2
    }
}
