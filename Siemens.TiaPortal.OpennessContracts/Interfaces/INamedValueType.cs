namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A Value type object.
    /// </summary>
    public interface INamedValueType
    {
        /// <summary>
        /// A common name object may be an user constant or a plc tag, for example.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Namespace of the named object, returned next to its name.
        /// </summary>
        string GetNamespace();

        /// <summary>
        /// keepFolderStructure chooses whether the project folders are repeated under the target
        /// directory.
        /// </summary>
        void Export(string targetDirectoryPath, bool keepFolderStructure);
    }
}
