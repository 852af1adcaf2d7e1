/*
 * Export option choices; WithDefaults, not None, holds zero and is the default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum ExportOptions
    {
        WithDefaults = 0,
        None = 1,
        WithReadOnly = 2
    }
}
