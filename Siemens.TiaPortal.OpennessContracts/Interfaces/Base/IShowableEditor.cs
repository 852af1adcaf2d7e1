namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Represents the interface for an editor
    /// </summary>
    public interface IShowableEditor
    {
        /// <summary>
        /// Shows instance in an applicable editor.
        /// </summary>
        void ShowInEditor();
    }
}
