/*
 * Wraps a style guide rule set from the Openness test suite, exposing its name, saving it as an
 * .xml file named after the rule set, and deleting it. Openness engineering and non-recoverable
 * errors from reading the name or saving are rethrown as OpennessAccessException with the trimmed
 * message. File-system errors from preparing the target path are not translated.
 */
using System;
using System.IO;
using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System.Diagnostics;
using log4net;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;

namespace Siemens.TiaPortal.OpennessApi19.Implementations
{
    public sealed class RuleSet : BaseScripting, IRuleSet
    {
        #region PRIVATE FIELD

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.TestSuite.StyleGuide.RuleSet _ruleSet;
        #endregion

        #region Constructor
        private ILog _log = LogManager.GetLogger(typeof(RuleSet));
        internal RuleSet(Siemens.Engineering.TestSuite.StyleGuide.RuleSet ruleSet) : base(ruleSet)
        {
            // The base constructor has already received the same reference, so this check guards
            // only the field used below.
            _ruleSet = ruleSet ?? throw new ArgumentNullException(nameof(ruleSet));
        }
        #endregion

        #region PUBLIC PROPERTY
        public string GetName()
        {
            try
            {
                return _ruleSet.Name;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Builds the path from the directory, no group folder, the rule set name and the xml
        /// extension, then returns what SaveToFile reports; the file removal and directory creation
        /// both happen outside the try.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
           const string extension = "xml";

            string fullPath = BasicHelper.BuildPath(targetDirectoryPath,
                null,
                _ruleSet.Name,
                extension);
            // Delete existing file if already there, otherwise saving throws an exception
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            System.IO.Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));
            try
            {
                bool result = _ruleSet.SaveToFile(new FileInfo(fullPath));
                _log.Info("Rule Set: " + _ruleSet.Name + " exported successfully");
                return result;
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException ||
                                       ex is Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Dispose runs only once Delete has returned without throwing.
        /// </summary>
        protected override void InnerDelete()
        {
            _ruleSet.Delete();
            Dispose();
        }
        #endregion

    }
}
