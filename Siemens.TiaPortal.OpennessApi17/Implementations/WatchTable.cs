/*
 * Adapts a PLC watch table to the PlcDataBase contract and the editor-opening interface. Export
 * writes the table through the engineering API, deletion removes it and then disposes the wrapper,
 * and source generation throws NotSupportedException. The consistency check and opening in the
 * editor turn failures into logged OpennessAccessException.
 */
using System;
using log4net;
using System.IO;
using System.Collections.Generic;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class WatchTable : PlcDataBase, IWatchTable, OpennessContracts.Interfaces.Base.IShowableEditor
    {
        private readonly PlcWatchTable _plcWatchTable;
        /// <summary>
        /// This logger is used by this class's own methods; the base class is given its own logger
        /// in the constructor call.
        /// </summary>
        ILog _log = LogManager.GetLogger(typeof(WatchTable));

        internal WatchTable(PlcWatchTable watchTable) : base(watchTable, LogManager.GetLogger(typeof(WatchTable)))
        {
            _plcWatchTable = watchTable ?? throw new ArgumentNullException("watchTable");
        }

        public override string Name => _plcWatchTable.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            var fileInfo = new FileInfo(filePath);
            // ParseOptions, inherited from the base, converts the contract's ExportOptions into
            // the engineering API's export options.
            _plcWatchTable.Export(fileInfo, ParseOptions(exportOptions));
            _log.Info("PLC watch table: " + _plcWatchTable.Name + " exported successfully");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("Watch table can not generate external source"); 
        }

        /// <summary>
        /// Watch and force tables share the PlcWatchAndForceTableUserGroup folder type, so both
        /// build their parent path from the same kind of group.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcWatchAndForceTableUserGroup>(_plcWatchTable);

        protected override void InnerDelete()
        {
            _plcWatchTable.Delete();
            // Dispose runs only after Delete returns. If Delete throws, the wrapper stays
            // undisposed and the exception reaches the caller unchanged.
            Dispose();
        }

        public bool IsConsistent()
        {
            var result = false;
            try
            {
                // Reading the property can raise either engineering exception type. Both are
                // logged and rethrown as OpennessAccessException with a trimmed message.
                result = _plcWatchTable.IsConsistent;
            }
            catch (global::Siemens.Engineering.EngineeringException engEx)
            {
                var ex = new OpennessAccessException(engEx.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
            catch (global::Siemens.Engineering.NonRecoverableException nonRecEx)
            {
                var ex = new OpennessAccessException(nonRecEx.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
            return result;
        }

        public void ShowInEditor()
        {
            try
            {
                _plcWatchTable.ShowInEditor();
            }
            catch (Exception exception)
            {
                // Every exception type is caught here, not only the engineering ones, and is
                // converted after logging.
                var ex = new OpennessAccessException(exception.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
        }
    }
}
