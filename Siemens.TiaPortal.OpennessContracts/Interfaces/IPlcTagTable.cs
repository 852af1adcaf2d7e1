namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System.Collections.Generic;
    using Base;
    using Enums;

    public interface IPlcTagTable : IPlcDataBase, IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Gives the tags of this table; GetUserConstants gives its user constants.
        /// </summary>
        IReadOnlyList<IPlcTag> GetPlcTags();

        IReadOnlyList<IUserConstant> GetUserConstants();

        /// <summary>
        /// Filter only works on >= V16+.
        /// </summary>
        /// <param name="targetDirectoryPath"></param>
        /// <param name="filter"></param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
