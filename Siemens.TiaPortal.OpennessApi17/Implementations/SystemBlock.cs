/*
 * Adapts a PLC system block to the PlcDataBase contract and the editor-opening interface. Export
 * skips, without a log entry, blocks that are know-how-protected and blocks in DB_ARRAY or
 * DB_STRUCT; every other block is written through the engineering API. Source generation and
 * cross-reference export throw NotSupportedException. Compile runs the block's compile service and
 * logs de-duplicated messages. Unlike the program block wrapper, on a failed compile it logs and
 * returns instead of throwing.
 */
using System;
using log4net;
using System.IO;
using System.Linq;
using Siemens.Engineering.Compiler;
using System.Collections.Generic;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class SystemBlock : PlcDataBase, ISystemBlock, OpennessContracts.Interfaces.Base.IShowableEditor
    {
        private readonly PlcBlock _plcSystemBlock;
        ILog _log = LogManager.GetLogger(typeof(SystemBlock));

        internal SystemBlock(PlcBlock systemBlock) : base(systemBlock, LogManager.GetLogger(typeof(SystemBlock)))
        {
            _plcSystemBlock = systemBlock ?? throw new ArgumentNullException("systemBlock");
        }

        public override string Name => _plcSystemBlock.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            // The FileInfo is created before the skip checks, but no file is written when the
            // block is skipped.
            var fileInfo = new FileInfo(filePath);
            // Protected blocks return silently, so the caller gets no exception and no log line,
            // and no file is written.
            if (_plcSystemBlock.IsKnowHowProtected)
            {
                return;
            }
            // Array and struct data blocks are skipped in the same silent way. Every other
            // language reaches Export.
            if (_plcSystemBlock.ProgrammingLanguage == ProgrammingLanguage.DB_ARRAY 
                || _plcSystemBlock.ProgrammingLanguage == ProgrammingLanguage.DB_STRUCT)
            {
                return;
            }
            
            _plcSystemBlock.Export(fileInfo, ParseOptions(exportOptions));
            _log.Info("PLC system block: " + _plcSystemBlock.Name + " exported successfully");
            
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("PLC system block can not generate external source");
        }

        /// <summary>
        /// The parent path comes from PlcBlockUserGroup folders, the same group type that program
        /// blocks use.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcBlockUserGroup>(_plcSystemBlock);

        protected override void InnerDelete()
        {
            _plcSystemBlock.Delete();
            // Dispose runs only after a successful Delete.
            Dispose();
        }

        /// <summary>
        /// As in TechnologyObject, engineering exceptions here are converted without being logged.
        /// </summary>
        public bool IsConsistent()
        {
            var result = false;
            try
            {
                result = _plcSystemBlock.IsConsistent;
            }
            catch (global::Siemens.Engineering.EngineeringException engEx)
            {
                throw new OpennessAccessException(engEx.Message?.Trim());
            }
            catch (global::Siemens.Engineering.NonRecoverableException nonRecEx)
            {
                throw new OpennessAccessException(nonRecEx.Message?.Trim());
            }
            return result;
        }

        public void Compile()
        {
            // Unlike the program block's Compile, this one has no know-how-protection check, and
            // its log line does not name the block.
            _log.Info("Compile the PLC system block. Result: ");
            CompilerResult cmpResult = null;
            var compileService = _plcSystemBlock.GetService<ICompilable>();
            List<string> messages = new List<string>();
            CompilerHelper compilerHelper = new CompilerHelper();
            try
            {
                cmpResult = compileService.Compile();
            }
            catch (Exception ex)
            {
                // A failed compile call is logged in full and then swallowed. The method returns
                // normally, so callers cannot tell failure from success by exceptions.
                _log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                return;
            }
            
            if (cmpResult.Messages.Count > 0)
            {
                if (cmpResult.Messages != null && cmpResult.Messages.Count > 0)
                {
                    // Messages are requested under Warning, Error and Success and concatenated in
                    // that order.
                    List<string> warnings = compilerHelper.GetCompilerMessages(cmpResult, "Warning");
                    List<string> errors = compilerHelper.GetCompilerMessages(cmpResult, "Error");
                    List<string> success = compilerHelper.GetCompilerMessages(cmpResult, "Success");
                    
                    messages.AddRange(warnings);
                    messages.AddRange(errors);
                    messages.AddRange(success);
                    
                    // Distinct keeps each text once, at its first position. For example, [A] + [A,
                    // C] + [] gives [A, C].
                    messages = messages.Distinct().ToList();
                }
                foreach (string message in messages)
                {
                    _log.Info(message ?? "");
                }
            }
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            // Always throws, whatever the arguments.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void ShowInEditor()
        {
            try
            {
                _plcSystemBlock.ShowInEditor();
            }
            catch (Exception exception)
            {
                // Any exception from opening the editor is logged and rethrown as
                // OpennessAccessException with the trimmed message.
                var ex = new OpennessAccessException(exception.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
        }
    }
}
