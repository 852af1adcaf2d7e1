namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum LibraryTypeVersionState
    {
        /// <summary>
        /// Committed versions are fixed, while InWork versions can still change.
        /// </summary>
        Commited = 0,
        InWork = 1
    }
}
