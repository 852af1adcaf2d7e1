/*
 * Wraps a PLC external source so it fits the PlcDataBase flow, while the only real work it adds is
 * generating blocks from the source. Export merely logs a warning and external source generation
 * throws NotSupportedException, so neither produces a file.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using Siemens.TiaPortal.OpennessContracts.Models;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Siemens.TiaPortal.OpennessApi19.Implementations
{
    public sealed class ExternalSource : PlcDataBase, IExternalSource
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcExternalSource _externalSource;
        #endregion

        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(ExternalSource));
        internal ExternalSource(PlcExternalSource externalSource) : base(externalSource, LogManager.GetLogger(typeof(ExternalSource)))
        {
            _externalSource = externalSource ?? throw new ArgumentNullException(nameof(externalSource));
        }
        #endregion

        #region PUBLIC PROPERTY
        public override string Name => _externalSource.Name;
        #endregion
        #region PUBLIC METHODS
        /// <summary>
        /// No file is written at filePath; callers of the base export get only this warning.
        /// </summary>
        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
           _log.Warn("Export of the External Source is not possible");

        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath,
            bool keepFolderStructure)
        {
            throw new NotSupportedException("External Source can not generate external source");
        }
        protected override List<string> GetParentGroupName()
        {
            return GetParentGroupName<PlcExternalSourceUserGroup>(_externalSource);
        }

        /// <summary>
        /// generate blocks from source
        /// </summary>
        public void BlockGen()
        {
            // There is no try/catch here, so Openness errors from GenerateBlocksFromSource reach
            // the caller unwrapped after this info line has been logged; KeepOnError is the option
            // passed for generation.
            _log.Info("Generate blocks from source of the external source: " + _externalSource.Name+ " ");
            _externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
        }
        /// <summary>
        /// Dispose follows only a Delete that returned normally; a failed delete leaves this
        /// wrapper undisposed.
        /// </summary>
        protected override void InnerDelete()
        {
            _externalSource.Delete();
            Dispose();
        }
        #endregion
    }
}
