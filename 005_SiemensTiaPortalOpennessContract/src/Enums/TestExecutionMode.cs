namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum TestExecutionMode
    {
        /// <summary>
        /// Tells whether the PLCSIM instance is started by the system or run externally.
        /// </summary>
        SystemManagedPLCSIMInstance = 0,
        ExternallyManagedPLCSIMInstance = 1
    }
}
