/*
 * Adapts a PLC force table to the shared PlcDataBase contract and to the editor-opening interface.
 * Export writes the table to a file through the engineering API. Source generation and deletion
 * both throw NotSupportedException, so a force table cannot be removed through this wrapper. The
 * consistency check and opening in the editor log their failures and rethrow them as
 * OpennessAccessException.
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
    public sealed class ForceTable : PlcDataBase, IForceTable, OpennessContracts.Interfaces.Base.IShowableEditor
    {
        private readonly PlcForceTable _plcForceTable;
        /// <summary>
        /// This logger serves this class's own methods; the base class gets its logger separately,
        /// through the constructor call.
        /// </summary>
        ILog _log = LogManager.GetLogger(typeof(ForceTable));

        internal ForceTable(PlcForceTable forceTable) : base(forceTable, LogManager.GetLogger(typeof(ForceTable)))
        {
            _plcForceTable = forceTable ?? throw new ArgumentNullException("forceTable");
        }

        public override string Name => _plcForceTable.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            var fileInfo = new FileInfo(filePath);
            // ParseOptions, inherited from the base, turns the contract's ExportOptions into the
            // engineering API's export options before the call.
            _plcForceTable.Export(fileInfo, ParseOptions(exportOptions));
            _log.Info("PLC force table: " + _plcForceTable.Name + " exported successfully");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("Force table can not generate external source"); 
        }

        /// <summary>
        /// Force and watch tables share the PlcWatchAndForceTableUserGroup folder type, so both
        /// walk the same kind of group.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcWatchAndForceTableUserGroup>(_plcForceTable);

        protected override void InnerDelete()
        {
            throw new NotSupportedException("Force table: " + _plcForceTable.Name + " can not be deleted"); 
        }

        public bool IsConsistent()
        {
            var result = false;
            try
            {
                // Reading IsConsistent can raise either engineering exception type. Both are
                // converted into OpennessAccessException with a trimmed message, so callers handle
                // a single exception type.
                result = _plcForceTable.IsConsistent;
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
                _plcForceTable.ShowInEditor();
            }
            catch (Exception exception)
            {
                var ex = new OpennessAccessException(exception.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
        }
    }
}
