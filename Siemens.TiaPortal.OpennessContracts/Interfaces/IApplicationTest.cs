namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using Enums;

    /// <summary>
    /// A "TIA Test Suites" instance inside a PLC device supporting the runtime testing with e.g. a PLCSim instance.
    /// </summary>
    public interface IApplicationTest
    {
        /// <summary>
        /// Get the friendly name of the application test.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Exports all test cases which are part of the application test to the specified directory. Files get the XML file extension. A warning is logged if the export cannot be completed.
        /// </summary>
        /// <param name="targetDirectoryPath">The source path of the TIA Test Suites tests that shall be exported.</param>
        /// <returns>True, if the export was at least partially done.</returns>
        bool Export(string targetDirectoryPath);

        /// <summary>
        /// Set the scope of an existing TIA Test Suites instance in a PLC to a specific PLC or PLCSim instance..
        /// </summary>
        /// <param name="plcName">The friendly name of the PLC to use.</param>
        /// <param name="instanceName">IP address or plcsim instance name to use.</param>
        /// <param name="executionMode">The execution mode of the TestSuite.</param>
        void SetScope(string plcName, string instanceName, TestExecutionMode executionMode);
    }
}
