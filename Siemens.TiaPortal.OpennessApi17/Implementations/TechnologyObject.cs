/*
 * Wraps a technological instance DB from a PLC program, plugging it into the PlcDataBase export
 * and delete flow and adding a consistency check, compilation and cross-reference export. Know-how
 * protected objects are skipped by both export and compile, which only log an info line and
 * return. Compile logs its outcome instead of throwing, whereas IsConsistent and
 * ExportCrossReferences translate Openness engineering errors into OpennessAccessException.
 * Generating external source is not supported for this object type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using Siemens.TiaPortal.OpennessContracts.Models;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;
using ExportOptions = Siemens.TiaPortal.OpennessContracts.Enums.ExportOptions;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;


namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class TechnologyObject : PlcDataBase, ITechnologyObject
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TechnologicalInstanceDB _technologyObject;
        #endregion
        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(TechnologyObject));
        /// <summary>
        /// The base class receives a logger of its own from LogManager for the same type, while the
        /// _log field above serves this class's messages.
        /// </summary>
        internal TechnologyObject(TechnologicalInstanceDB technologyObject) : base(technologyObject, LogManager.GetLogger(typeof(TechnologyObject)))
        {
            _technologyObject = technologyObject ?? throw new ArgumentNullException(nameof(technologyObject));
        }
        #endregion
        #region PUBLIC PROPERTY

        public override string Name => _technologyObject.Name;
        #endregion
        #region PUBLIC METHODS
        /// <summary>
        /// Called by the base export flow with a ready file path; a protected object produces no
        /// file, and otherwise the base options are converted by ParseOptions before the Openness
        /// export, which writes no document info.
        /// </summary>
        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            if (_technologyObject.IsKnowHowProtected)
            {
                _log.Info("PLC technology object " + _technologyObject.Name + " is know how protected, so ignore this");
                return;
            }

            _technologyObject.Export(new FileInfo(filePath), ParseOptions(exportOptions), DocumentInfoOptions.None);
            _log.Info("PLC technology object: " + _technologyObject.Name + " exported successfully");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath,
            bool keepFolderStructure)
        {
            throw new NotSupportedException("Technology object can not generate external source");
        }
        /// <summary>
        /// Supplies the names of the enclosing TechnologicalInstanceDBUserGroup folders to the base
        /// class.
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            return GetParentGroupName<TechnologicalInstanceDBUserGroup>(_technologyObject);
        }
        /// <summary>
        /// Dispose runs only after Delete returns, so a failed delete leaves this wrapper
        /// undisposed.
        /// </summary>
        protected override void InnerDelete()
        {
            _technologyObject.Delete();
            Dispose();
        }
        /// <summary>
        /// The catch always throws, so the false starting value is never returned on failure; only
        /// the object's own IsConsistent flag reaches the caller.
        /// </summary>
        public bool IsConsistent()
        {
            bool isConsistent = false;
            try
            {
                isConsistent = _technologyObject.IsConsistent;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return isConsistent;
        }

        public void Compile()
        {
            // A protected object returns here before any compile service is requested, leaving
            // only the info log.
            if (_technologyObject.IsKnowHowProtected)
            {
                _log.Info("PLC technology object " + _technologyObject.Name + " is know how protected, so ignore this");
                return;
            }


            _log.Info("Compile the PLC technology object. Result: ");
            CompilerResult result = null;
            ICompilable compilable = _technologyObject.GetService<ICompilable>();
            List<string> messages = new List<string>();
            CompilerHelper helper = new CompilerHelper();
            try
            {
                result = compilable.Compile();
            }
            catch (Exception ex) 
            {
                // Every exception type is caught, not only engineering ones; it is logged with its
                // full text and the method returns normally without logging any compiler messages.
                _log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                return;
            }
      // When the compiler reports no messages, nothing beyond the earlier info line is logged.
      if (result.Messages.Count>0)
            {

                if (result.Messages != null && result.Messages.Count > 0)
                {
                    // Messages are gathered by category in the order warnings, errors, success;
                    // Distinct keeps each text at its first position, so a text returned under
                    // both Warning and Error is logged once, among the warnings.
                    var warnings =helper.GetCompilerMessages(result,"Warning");
                    var errors = helper.GetCompilerMessages(result, "Error");
                    var success = helper.GetCompilerMessages(result, "Success");
                    
                    messages.AddRange(warnings);
                    messages.AddRange(errors); 
                    messages.AddRange(success); 
                    messages = messages.Distinct().ToList();
                }
                foreach (string  msg in messages)
                {
                    _log.Info( msg??"");
                }
            }
              
            
        }

        /// <summary>
        /// Writes the object's cross references, narrowed by filter, to &lt;name&gt;_XRef.xml under
        /// the target directory and the parent group path. If the object offers no
        /// CrossReferenceService, nothing is written and no error is raised.
        /// </summary>
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try {
                Siemens.Engineering.CrossReference.CrossReferenceFilter xRefFilter;
                CrossReferenceService crossRefService = _technologyObject.GetService<CrossReferenceService>();
                if (crossRefService != null)
                {
                    // Each contract filter maps to the Openness filter of the same name; an
                    // unknown value throws ArgumentOutOfRangeException, which escapes the
                    // engineering-exception catch below.
                    switch (filter)
                    {
                        case CrossReferenceFilter.AllObjects:
                            xRefFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.AllObjects;
                            break;
                        case CrossReferenceFilter.ObjectsWithReferences:
                            xRefFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithReferences;
                            break;
                        case CrossReferenceFilter.ObjectsWithoutReferences:
                            xRefFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithoutReferences;
                            break;
                        case CrossReferenceFilter.UnusedObjects:
                            xRefFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.UnusedObjects;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
                    }
                    
                    var xRefFilePath = BasicHelper.BuildPath(targetDirectoryPath,
                        GetParentGroupName<TechnologicalInstanceDBUserGroup>(_technologyObject),
                        _technologyObject.Name+ "_XRef",
                        "xml");

                    // The Openness cross-reference result is passed through
                    // BasicHelper.GetCrossReferences into a CrossReferences model, which WriteXml
                    // then stores at the computed path.
                    CrossReferences crossReferences = BasicHelper.GetCrossReferences(crossRefService.GetCrossReferences(xRefFilter));
                
                    BasicHelper.WriteXml(xRefFilePath,crossReferences);
                }
            } 
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                // The new exception is logged with an empty message and then thrown; only the
                // trimmed text of the Openness exception is carried over, not the exception
                // itself.
                OpennessAccessException openness = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("",openness);
                throw openness;
            }

        }

        #endregion
    }
}
