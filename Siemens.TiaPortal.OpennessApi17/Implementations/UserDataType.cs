/*
 * Adapts a PLC user data type to the PlcDataBase contract and the library GUID interface. Export
 * and external source generation both skip know-how-protected types with an info entry. Generation
 * writes a single udt file through the external source system group, optionally inside subfolders
 * that mirror the type's user groups. Compile runs the type's compile service and logs the
 * de-duplicated messages, returning normally if the compile call itself fails. The consistency
 * check and generation turn engineering exceptions into logged OpennessAccessException.
 */
using System;
using log4net;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Siemens.Engineering.Compiler;
using System.Collections.Generic;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class UserDataType : PlcDataBase, IUserDataType, IGuidGetter
    {
        private readonly PlcType _userDataType;
        ILog _log = LogManager.GetLogger(typeof(UserDataType));

        internal UserDataType(PlcType userDataType) : base(userDataType, LogManager.GetLogger(typeof(UserDataType)))
        {
            _userDataType = userDataType ?? throw new ArgumentNullException("userDataType");
        }

        public bool IsConsistent()
        {
            var result = false;
            try
            {
                // Either engineering exception type is logged and rethrown as
                // OpennessAccessException with a trimmed message.
                result = _userDataType.IsConsistent;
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
        /// Optional lets callers leave out keepFolderStructure, which then arrives as false and
        /// puts the file directly in targetDirectoryPath.
        /// </summary>
        private void GenerateSource(string targetDirectoryPath, [Optional] bool keepFolderStructure)
        {
            if (_userDataType.IsKnowHowProtected)
            {
                _log.Info("PLC user data type  " + _userDataType.Name + " is know how protected, so ignore this");
                return;
            }
            // The group is looked up outside the try block, so failures here are not converted
            // into OpennessAccessException.
            var externalSourceGroup = GetExternalSourceSystemGroupOverParent(_userDataType);
            // Only this type is placed in the list, so each call produces exactly one file.
            var objectsToGenerate = new List<IGenerateSource> { _userDataType };
            // Every user data type gets the udt extension; no language switch is needed, unlike
            // for program blocks.
            var extension = "udt";
            try
            {
                // The flat path is built first and is replaced when keepFolderStructure is true by
                // one that includes the PlcTypeUserGroup parent names.
                var extFilePath = BasicHelper.BuildPath(targetDirectoryPath, null, _userDataType.Name, extension);
                if (keepFolderStructure)
                {
                    extFilePath = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName<PlcTypeUserGroup>(_userDataType), _userDataType.Name, extension);
                }
                // An existing file is removed first, so generation always writes a new file.
                if (File.Exists(extFilePath))
                {
                    File.Delete(extFilePath);
                }
                // CreateDirectory makes any missing folders and does nothing for folders that
                // already exist, so nested group folders are ready before writing.
                Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(extFilePath)));

                externalSourceGroup.GenerateSource(objectsToGenerate, new FileInfo(extFilePath));

                _log.Info("PLC User data type: " + _userDataType.Name + " external source successfully generated");
            }
            catch (global::Siemens.Engineering.EngineeringException engEx)
            {
                // Logged with an empty message, then rethrown as OpennessAccessException. A file
                // deleted above stays deleted.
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
        }

        public override string Name => _userDataType.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            // The same protection check as GenerateSource: protected types are skipped with an
            // info entry, and no file is written.
            if (_userDataType.IsKnowHowProtected)
            {
                _log.Info("PLC user data type " + _userDataType.Name + " is know how protected, so ignore this");
                return;
            }
            var fileInfo = new FileInfo(filePath);
            // ParseOptions from the base maps the contract's ExportOptions onto the engineering
            // API's export options.
            _userDataType.Export(fileInfo, ParseOptions(exportOptions));
            _log.Info("PLC user data type: " + _userDataType.Name + " exported successfully");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // GenerateSource returns quietly for protected types, so this hook can finish without
            // producing a file.
            GenerateSource(targetDirectoryPath, keepFolderStructure);
        }

        /// <summary>
        /// Parent names come from PlcTypeUserGroup folders, the same walk GenerateSource uses when
        /// keepFolderStructure is true.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetParentGroupName<PlcTypeUserGroup>(_userDataType);

        protected override void InnerDelete()
        {
            _userDataType.Delete();
            // Dispose follows only a Delete that returned normally.
            Dispose();
        }

        public void Compile()
        {

            // There is no know-how-protection check here, unlike Export and GenerateSource, and
            // the log line does not name the type.
            _log.Info("Compile the PLC user data type. Result: ");
            CompilerResult cmpResult = null;
            var compileService = _userDataType.GetService<ICompilable>();
            List<string> messages = new List<string>();
            CompilerHelper compilerHelper = new CompilerHelper();
            try
            {
                cmpResult = compileService.Compile();
            }
            catch (Exception ex)
            {
                // A failing compile call is logged in full and swallowed. The method returns
                // normally, and no messages are logged.
                _log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                return;
            }
            
            if (cmpResult.Messages.Count > 0)
            {
                if (cmpResult.Messages != null && cmpResult.Messages.Count > 0)
                {
                    // CompilerHelper is queried under the labels Warning, Error and Success, and
                    // the lists are appended in that order.
                    List<string> warnings = compilerHelper.GetCompilerMessages(cmpResult, "Warning");
                    List<string> errors = compilerHelper.GetCompilerMessages(cmpResult, "Error");
                    List<string> success = compilerHelper.GetCompilerMessages(cmpResult, "Success");
                    
                    messages.AddRange(warnings);
                    messages.AddRange(errors);
                    messages.AddRange(success);
                    
                    // Distinct keeps first occurrences in order. For example, [X] + [X] + [Y]
                    // gives [X, Y], so a message returned under two labels is logged once.
                    messages = messages.Distinct().ToList();
                    
                }
                foreach (string message in messages)
                {
                    // Null entries are logged as empty strings, all at Info level.
                    _log.Info(message ?? "");
                }
            }
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            // Always throws, whatever the arguments.
            throw new NotSupportedException("The method is not supported in this API version.");
        }


        public string GetTypeGuid()
        {
            // The library type instance info is handed to GetTypeGuidBase, which decides what is
            // returned for a type that is not a library instance.
            LibraryTypeInstanceInfo instanceInfo = _userDataType.GetService<LibraryTypeInstanceInfo>();
            return GetTypeGuidBase(instanceInfo);
        }

        public string GetTypeVersionGuid()
        {
            // Same lookup as GetTypeGuid, but it asks the base for the version GUID.
            LibraryTypeInstanceInfo instanceInfo = _userDataType.GetService<LibraryTypeInstanceInfo>();
            return GetTypeVersionGuidBase(instanceInfo);
        }
    }
}
