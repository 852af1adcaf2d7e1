/*
 * Default-version policy for library master copy updates, with None holding zero and serving as
 * the default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum UpdateMode
    {
        None = 0,
        ForceSetAnyUpdatedVersionAsDefault = 1,
        NoDefaultVersionChange = 2,
        SetOnlyHigherUpdatedVersionAsDefault = 3
    }
}
