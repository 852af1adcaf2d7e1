/*
 * Export format choices, with SimaticML as the zero value and so the default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum ExportFormats
    {
        SimaticML = 0,
        ExternalSource = 1,
        SimaticSD = 2
    }
}
