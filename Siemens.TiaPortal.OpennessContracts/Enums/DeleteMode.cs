/*
 * Choices for handling missing master-copy objects in library updates, with None as the zero
 * default.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum DeleteMode
    {
        None = 0,
        AutomaticallyDelete = 1,
        DoNotDelete = 2
    }
}
