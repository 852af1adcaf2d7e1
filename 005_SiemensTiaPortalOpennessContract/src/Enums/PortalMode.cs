namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum PortalMode
    {
        /// <summary>
        /// AnyUserInterface accepts either kind of instance.
        /// </summary>
        WithGraphicalUserInterface = 0,
        WithoutGraphicalUserInterface = 1,
        AnyUserInterface = 2
    }
}
