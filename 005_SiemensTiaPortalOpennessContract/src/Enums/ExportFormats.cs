namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum ExportFormats
    {
        /// <summary>
        /// Format choice for exports.
        /// </summary>
        SimaticML = 0,
        ExternalSource = 1,
        SimaticSD = 2
    }
}
