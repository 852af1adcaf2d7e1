/*
 * UI visibility choices passed when opening or attaching to a portal or project.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum PortalMode
    {
        WithGraphicalUserInterface = 0,
        WithoutGraphicalUserInterface = 1,
        AnyUserInterface = 2
    }
}
