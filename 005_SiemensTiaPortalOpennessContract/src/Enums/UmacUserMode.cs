namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum UmacUserMode
    {
        /// <summary>
        /// Whether credentials apply to the project or to the whole system.
        /// </summary>
        Project = 0,
        Global = 1
    }
}
