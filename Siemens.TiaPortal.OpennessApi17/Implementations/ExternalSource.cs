/*
 * Wraps a PLC external source from the Openness engineering API so it fits the shared PlcDataBase
 * contract. Of the overridden hooks, only deletion and the parent-group lookup act on the source:
 * export just logs a warning, and external source generation throws NotSupportedException.
 * BlockGen is the one extra operation, and it turns the source text into program blocks.
 */
using log4net;
using System.Collections.Generic;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;


namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class ExternalSource : PlcDataBase, IExternalSource
    {
        private readonly PlcExternalSource _externalSource;
        ILog _log = LogManager.GetLogger(typeof(ExternalSource));
        internal ExternalSource(PlcExternalSource externalSource) : base(externalSource, LogManager.GetLogger(typeof(ExternalSource)))
        {
            _externalSource = externalSource ?? throw new System.ArgumentNullException("externalSource");
        }

        public override string Name => _externalSource.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            _log.Warn("Export of the External Source is not possible");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new System.NotSupportedException("External Source can not generate external source");
        }

        /// <summary>
        /// The parent path is read from the PlcExternalSourceUserGroup folders that contain this
        /// source.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcExternalSourceUserGroup>(_externalSource);

        public void BlockGen()
        {
            _log.Info("Generate blocks from source of the external source: " + _externalSource.Name + " ");
            // KeepOnError is passed as the generation option instead of the API's other
            // block-generation choices.
            _externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
        }

        protected override void InnerDelete()
        {
            _externalSource.Delete();
            // Dispose runs only after Delete has returned, so a Delete that throws leaves the
            // wrapper undisposed.
            Dispose();
        }
    }
}
