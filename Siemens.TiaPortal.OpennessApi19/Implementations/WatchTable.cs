/*
 * Wraps a PLC watch table so it takes part in the PlcDataBase export and delete flow, and adds a
 * consistency check and opening the table in the TIA Portal editor. Export hands the table to
 * Openness without document info, and generating external source is not supported. Failures in
 * IsConsistent and ShowInEditor are logged and rethrown as OpennessAccessException.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using Siemens.TiaPortal.OpennessContracts.Models;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;

namespace Siemens.TiaPortal.OpennessApi19.Implementations
{
    public sealed class WatchTable : PlcDataBase, IWatchTable
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcWatchTable _plcWatchTable;
        #endregion
        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(WatchTable));
        internal WatchTable(PlcWatchTable watchTable) : base(watchTable, LogManager.GetLogger(typeof(WatchTable)))
        {
            _plcWatchTable = watchTable ?? throw new ArgumentNullException(nameof(watchTable));
        }
        #endregion
        #region PUBLIC PROPERTY

        public override string Name => _plcWatchTable.Name;
        #endregion
        #region PUBLIC METHODS
        /// <summary>
        /// There is no know-how protection check before exporting; the base options are converted
        /// by ParseOptions and the table is written to filePath.
        /// </summary>
        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            _plcWatchTable.Export(new FileInfo(filePath), ParseOptions(exportOptions), Engineering.DocumentInfoOptions.None);
            _log.Info("PLC watch table: "+_plcWatchTable.Name+" exported successfully");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath,
            bool keepFolderStructure)
        {
            throw new NotSupportedException("Watch table can not generate external source");
        }
        protected override List<string> GetParentGroupName()
        {
            return GetParentGroupName<PlcWatchAndForceTableUserGroup>(_plcWatchTable);
        }
        /// <summary>
        /// Dispose is reached only when Delete returns normally.
        /// </summary>
        protected override void InnerDelete()
        {
            _plcWatchTable.Delete();
            Dispose();
        }
        /// <summary>
        /// The catch always logs and throws, so the false starting value never reaches the caller.
        /// </summary>
        public bool IsConsistent()
        {
            bool isConsistent = false;
            try
            {
                isConsistent = _plcWatchTable.IsConsistent;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                OpennessAccessException openness = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("",openness);
                throw openness;
            }

            return isConsistent;
        }

        public void ShowInEditor()
        {
            try
            {
                _plcWatchTable.ShowInEditor();
            }
            catch (Exception ex)
            {
                // Any exception type is caught here, not just engineering ones; only its trimmed
                // message goes into the new exception, which is logged with an empty message and
                // then thrown.
                OpennessAccessException openness = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("",openness);
                throw openness;
            }
        }
        #endregion
    }
}
