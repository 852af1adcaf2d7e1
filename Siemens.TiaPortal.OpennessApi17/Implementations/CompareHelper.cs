/*
 * Walks a TIA Portal compare result tree and turns every element whose state is LeftMissing,
 * RightMissing or ObjectsDifferent into one text message, while raising a flag that
 * IsContentDifferent reports afterwards. GetCompareMessages resets the list and the flag, then
 * descends through GetRootPaths and GetSubEntries, which call each other recursively and share
 * both fields. Read IsContentDifferent only after GetCompareMessages, since the flag belongs to
 * the latest comparison. Engineering errors are rethrown as OpennessAccessException.
 */
using System;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.TiaPortal.OpennessContracts;
using System.Collections.Generic;
using System.Diagnostics;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public class CompareHelper
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CompareHelper));

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compareResults;

        /// <summary>
        /// Set to true as soon as one element with a differing state is found.
        /// </summary>
        private bool _contentIsDifferent;

        public CompareHelper()
        {
        }

        /// <summary>
        /// Stays false until GetCompareMessages has run.
        /// </summary>
        public bool IsContentDifferent()
        {
            return _contentIsDifferent;
        }

        /// <summary>
        /// Each call starts a new message list and a new content-different flag.
        /// </summary>
        public List<string> GetCompareMessages(CompareResult compareResult)
        {
            _compareResults = new List<string>();
            _contentIsDifferent = false;
            var rootPath = string.Empty;
            try
            {
                foreach (CompareResultElement element in compareResult.RootElement.Elements)
                {
                    // A top-level element with a left name starts the path prefix for its whole
                    // subtree.
                    if (element.LeftName != null && !string.IsNullOrEmpty(element.LeftName))
                    {
                        rootPath = element.LeftName + " > ";
                    }
                    GetRootPaths(element, rootPath);
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return _compareResults;
        }

        private void GetRootPaths(CompareResultElement compareResultElement, string rootPath)
        {
            GetSubEntries(compareResultElement, rootPath);
        }

        private void GetSubEntries(CompareResultElement compareResultElement, string messagePath)
        {
            var currentPath = messagePath;
            // Other states add no message, but their children are still visited below.
            if (compareResultElement.ComparisonResult == CompareResultState.LeftMissing ||
                compareResultElement.ComparisonResult == CompareResultState.RightMissing ||
                compareResultElement.ComparisonResult == CompareResultState.ObjectsDifferent)
            {
                // Message format is "<state>: <path><LeftName> ::: <RightName>". The whole message
                // becomes the prefix for the children, so a child path also begins with the
                // parent's state text.
                currentPath = compareResultElement.ComparisonResult + ": " + messagePath + compareResultElement.LeftName + " ::: " +
                              compareResultElement.RightName;
                _compareResults.Add(currentPath);
                _contentIsDifferent = true;
            }

            // Each child gets the current path plus its own left name and " > " before recursing.
            if (compareResultElement.Elements.Count >= 1)
            {
                foreach (CompareResultElement element in compareResultElement.Elements)
                {
                    GetRootPaths(element, currentPath + element.LeftName + " > ");
                }
            }
        }
    }
}
