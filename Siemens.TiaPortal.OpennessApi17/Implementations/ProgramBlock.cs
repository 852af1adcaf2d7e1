/*
 * Adapts a PLC program block to the shared PlcDataBase contract, the editor-opening interface and
 * the library GUID interface. Export writes the block to a file. External source generation goes
 * through GenerateSource, which picks a file extension from the block's programming language,
 * builds the target path and asks the external source system group to write the text. Compile
 * calls the block's compile service and logs the de-duplicated messages. Both Compile and
 * GenerateSource skip know-how-protected blocks, and most engineering failures reach callers as
 * OpennessAccessException.
 */
using System;
using log4net;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;


namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class ProgramBlock : PlcDataBase, IProgramBlock, OpennessContracts.Interfaces.Base.IShowableEditor, OpennessContracts.Interfaces.Base.IGuidGetter
    {
        private readonly PlcBlock _plcProgramBlock;
        /// <summary>
        /// This logger serves this class's own methods; the base class receives its own logger
        /// through the constructor.
        /// </summary>
        ILog _log = LogManager.GetLogger(typeof(ProgramBlock));

        internal ProgramBlock(PlcBlock programBlock) : base(programBlock, LogManager.GetLogger(typeof(ProgramBlock)))
        {
            _plcProgramBlock = programBlock ?? throw new ArgumentNullException("programBlock");
        }

        public override string Name => _plcProgramBlock.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            var fileInfo = new FileInfo(filePath);
            // ParseOptions from the base maps the contract's ExportOptions onto the engineering
            // API's export options.
            _plcProgramBlock.Export(fileInfo, ParseOptions(exportOptions));
            _log.Info("PLC program block: " + _plcProgramBlock.Name + " exported successfully");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // GenerateSource returns silently for protected blocks and unsupported languages
            // instead of throwing, so this hook can finish without writing a file.
            GenerateSource(targetDirectoryPath, keepFolderStructure);
        }

        /// <summary>
        /// Builds the parent path from PlcBlockUserGroup folders. GenerateSource walks the same
        /// groups when keepFolderStructure is true.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcBlockUserGroup>(_plcProgramBlock);

        protected override void InnerDelete()
        {
            _plcProgramBlock.Delete();
            // Dispose follows only a successful Delete; if Delete throws, the wrapper is left as
            // it was.
            Dispose();
        }

        public bool IsConsistent()
        {
            var result = false;
            try
            {
                // Either engineering exception raised while reading the property is logged and
                // rethrown as OpennessAccessException with a trimmed message.
                result = _plcProgramBlock.IsConsistent;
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

        private bool CanGenerateSource()
        {
            var result = false;
            try
            {
                if (_plcProgramBlock != null)
                {
                    // Only STL, DB and SCL give true. These are the same three languages that
                    // GenerateSource's switch maps to a file extension.
                    if (_plcProgramBlock.ProgrammingLanguage == ProgrammingLanguage.STL
                        || _plcProgramBlock.ProgrammingLanguage == ProgrammingLanguage.DB
                        || _plcProgramBlock.ProgrammingLanguage == ProgrammingLanguage.SCL)
                    {
                        result = true;
                    }
                }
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

        /// <summary>
        /// Compile failures are logged and handed to the caller as OpennessAccessException.
        /// </summary>
        public void Compile()
        {
            // A protected block is skipped with an info entry, so the caller gets neither compiler
            // messages nor an exception.
            if (_plcProgramBlock.IsKnowHowProtected)
            {
                _log.Info("PLC program block " + _plcProgramBlock.Name + " is know how protected, so ignore this");
                return;
            }

            CompilerResult cmpResult = null;
            _log.Info("Compile the PLC program block " + _plcProgramBlock.Name + ". Result: ");
            // The compile service is taken from the block itself, so only this block is compiled
            // here.
            var compileService = _plcProgramBlock.GetService<ICompilable>();
            List<string> messages = new List<string>();
            CompilerHelper compilerHelper = new CompilerHelper();

            try
            {
                cmpResult = compileService.Compile();
            }
            catch (Exception ex)
            {
                // Every exception from Compile, not only the engineering kinds, is logged in full
                // through ToString. It is then rethrown as OpennessAccessException carrying just
                // the trimmed message.
                _log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            if (cmpResult.Messages.Count > 0)
            {
                if (cmpResult.Messages != null && cmpResult.Messages.Count > 0)
                {
                    // CompilerHelper is asked three times, with the labels Warning, Error and
                    // Success, and the results are appended in that order.
                    List<string> warnings = compilerHelper.GetCompilerMessages(cmpResult, "Warning");
                    List<string> errors = compilerHelper.GetCompilerMessages(cmpResult, "Error");
                    List<string> success = compilerHelper.GetCompilerMessages(cmpResult, "Success");
                    
                    messages.AddRange(warnings);
                    messages.AddRange(errors);
                    messages.AddRange(success);
                    
                    // Distinct keeps the first occurrence of each text. For example, warnings [A,
                    // B], errors [B] and success [] give [A, B], so B is logged once at its first
                    // position.
                    messages = messages.Distinct().ToList();
                    
                }
                foreach (string message in messages)
                {
                    // Null entries are logged as empty strings. Every message is logged at Info
                    // level, whatever label it came from.
                    _log.Info(message ?? "");
                }
            }
        }

        /// <summary>
        /// Optional lets callers omit keepFolderStructure. When it is omitted it arrives as false,
        /// and the file goes straight into targetDirectoryPath.
        /// </summary>
        private void GenerateSource(string targetDirectoryPath, [Optional] bool keepFolderStructure)
        {
            if (_plcProgramBlock.IsKnowHowProtected)
            {
                _log.Info("PLC program block " + _plcProgramBlock.Name + " is know how protected, so ignore this");
                return;
            }
            // The group is resolved before the try block, so a failure here escapes without being
            // converted into OpennessAccessException.
            var externalSourceGroup = GetExternalSourceSystemGroupOverParent(_plcProgramBlock);
            // The generation call takes a list, but only this block is put in it, so each call
            // produces one file.
            var objectsToGenerate = new List<IGenerateSource> { _plcProgramBlock};
            var extension = "";
            try {

                // STL gives the extension awl, SCL gives scl and DB gives db. Any other language
                // logs a warning and returns before a path is built or a file is touched.
                switch(_plcProgramBlock.ProgrammingLanguage)
                {
                    case ProgrammingLanguage.STL:
                        extension = "awl"; break;
                    case ProgrammingLanguage.SCL:
                        extension = "scl"; break;
                    case ProgrammingLanguage.DB:
                        extension = "db"; break;
                    default:
                        _log.Warn($"PLC Program block {_plcProgramBlock.Name} is of type {_plcProgramBlock.ProgrammingLanguage} and not supported for generation source ");
                        return;
                }
                // The flat path, built from the directory, block name and extension with no group
                // list, is computed first. It is replaced when keepFolderStructure asks for
                // subfolders named after the parent groups.
                var extFilePath = BasicHelper.BuildPath(targetDirectoryPath, null, _plcProgramBlock.Name, extension);
                if (keepFolderStructure)
                {
                    extFilePath = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName<PlcBlockUserGroup>(_plcProgramBlock), _plcProgramBlock.Name, extension);
                }
                // An existing file at the target path is deleted before generation, so each run
                // writes a new file.
                if (File.Exists(extFilePath))
                {
                    File.Delete(extFilePath);
                }
                // CreateDirectory makes every missing folder along the path and does nothing if
                // the folder already exists. This way, nested group folders are in place before
                // the source is written.
                Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(extFilePath)));

                externalSourceGroup.GenerateSource(objectsToGenerate, new FileInfo(extFilePath));

                _log.Info("PLC program block " + _plcProgramBlock.Name + " external source successfully generated");
            }
            catch (global::Siemens.Engineering.EngineeringException engEx)
            {
                // Engineering failures during path building or generation are logged and rethrown
                // as OpennessAccessException. A file deleted just before the failure stays
                // deleted.
                var ex = new OpennessAccessException(engEx.Message?.Trim());
                _log.Error(" ", ex);
                throw ex;
            }
            catch (global::Siemens.Engineering.NonRecoverableException nonRecEx)
            {
                var ex = new OpennessAccessException(nonRecEx.Message?.Trim());
                _log.Error(" ", ex);
                throw ex;
            }
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            // Always throws, whatever the arguments, so callers cannot export cross-references
            // through this API version.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void ShowInEditor()
        {
            try
            {
                _plcProgramBlock.ShowInEditor();
            }
            catch (Exception exception)
            {
                var ex = new OpennessAccessException(exception.Message?.Trim());
                _log.Error("", ex);
                throw ex;
            }
        }


        public string GetTypeGuid()
        {
            // The block's library type instance info is handed to GetTypeGuidBase, which decides
            // the returned string, including for a block that is not a library type instance.
            LibraryTypeInstanceInfo instanceInfo = _plcProgramBlock.GetService<LibraryTypeInstanceInfo>();
            return GetTypeGuidBase(instanceInfo);
        }

        public string GetTypeVersionGuid()
        {
            // Same lookup as GetTypeGuid, but it asks the base for the version GUID instead of the
            // type GUID.
            LibraryTypeInstanceInfo instanceInfo = _plcProgramBlock.GetService<LibraryTypeInstanceInfo>();
            return GetTypeVersionGuidBase(instanceInfo);
        }
    }
}
