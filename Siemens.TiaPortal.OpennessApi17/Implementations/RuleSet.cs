/*
 * Wraps a TIA Portal style-guide rule set behind IRuleSet so it can report its name, be saved as
 * an XML file and be deleted. Engineering and non-recoverable exceptions raised by the wrapped
 * object are rethrown as OpennessAccessException with a trimmed message.
 */
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class RuleSet : BaseScripting, IRuleSet
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Engineering.TestSuite.StyleGuide.RuleSet _ruleSet;
        private ILog _log = LogManager.GetLogger(typeof(RuleSet));
        internal RuleSet(Engineering.TestSuite.StyleGuide.RuleSet ruleSet) : base(ruleSet)
        {
            // Null is rejected here, so the other members can use _ruleSet without checking it.
            _ruleSet = ruleSet ?? throw new System.ArgumentNullException(nameof(ruleSet));
        }

        public string GetName()
        {
            try
            {
                return _ruleSet.Name;
            }
            catch (global::Siemens.Engineering.EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (global::Siemens.Engineering.NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        public bool Export(string targetDirectoryPath)
        {
            string fileExtension = "xml";
            // The file path is the target directory plus the rule set name with an xml extension;
            // no namespace part is added.
            string filenameWithPath = BasicHelper.BuildPath(
                targetDirectoryPath,
                nameSpace: null,
                name: _ruleSet.Name,
                fileExtension: fileExtension);

            // Overwrite if file already exists
            if (File.Exists(filenameWithPath))
            {
                File.Delete(filenameWithPath);
            }
            // The directory may not exist, so create it if necessary
            Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));

            try
            {
                // The result of SaveToFile is returned unchanged. The success message is logged
                // whenever no exception occurs, even if the result is false.
                bool result = _ruleSet.SaveToFile(new FileInfo(filenameWithPath));
                _log.Info($"Rule Set: {_ruleSet.Name} exported successfully");
                return result;
            }
            catch (global::Siemens.Engineering.EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (global::Siemens.Engineering.NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        protected override void InnerDelete()
        {
            _ruleSet.Delete();
            // Dispose runs only after Delete returns, so if Delete throws, this wrapper is not
            // disposed.
            Dispose();
        }
    }
}
