namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Represents the interface for the rule set
    /// </summary>
    public interface IRuleSet
    {
        /// <summary>
        /// Gets the name of the rule set
        /// </summary>
        /// <returns>The name</returns>
        string GetName();

        /// <summary>
        /// Exports the rule set in rule script format to a specified root directory
        /// </summary>
        /// <param name="targetDirectoryPath">The root directory path</param>
        /// <returns>On success true</returns>
        bool Export(string targetDirectoryPath);
    }
}
