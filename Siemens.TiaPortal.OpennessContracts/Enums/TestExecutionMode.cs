/*
 * Chooses, for IApplicationTest.SetScope, who manages the PLCSIM instance the tests run on.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum TestExecutionMode
    {
        SystemManagedPLCSIMInstance = 0,
        ExternallyManagedPLCSIMInstance = 1
    }
}
