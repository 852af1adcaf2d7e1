/*
 * Wraps one named value type kept as a file on disk, addressed by the full path given at
 * construction, and exposes it to remote callers through INamedValueType. The name is taken from
 * the file name, and the namespace is read from the file's text. Export copies the file into a
 * target directory and can rebuild the folders found below a TYPES segment of the source path.
 * Each public method turns EngineeringException and NonRecoverableException into a logged
 * OpennessAccessException. Other exceptions, such as file I/O errors, pass through unchanged.
 */
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using DLog = log4net.ILog;
using DLogManager = log4net.LogManager;
using System.IO;
using System;
using System.Text.RegularExpressions;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// This class encloses all functionality regarding the manageing of named value types.
    /// Additionally it implements the interface <see cref="INamedValueType"/>
    /// which make it available via DCOM communication.
    /// </summary>
    public sealed class NamedValueType : MarshalByRefObject, INamedValueType
    {

        #region private members
        /// <summary>
        /// Full path of the source file. Every method reads it and none changes it, so an instance
        /// stays bound to one file.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string _fileFullPath;
        private DLog _log = DLogManager.GetLogger(typeof(NamedValueType));
        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedValueType"/> class.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <exception cref="ArgumentNullException"></exception>
        internal NamedValueType(string fullPath)
        {
            // A null path fails here rather than later inside the Path or File calls.
            _fileFullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
        }
        #endregion

        /// <summary>
        /// Returns the name of the named value type.
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            // For a path ending in Motor.nvt this yields Motor, without the directory.
            try
            {
                // trim only .nvt from the file name
                return Path.GetFileNameWithoutExtension(_fileFullPath);
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        public string GetNamespace()
        {
            try
            {
                // Read the contents of the named value type
                string contents = File.ReadAllText(_fileFullPath);

                // Use a regular expression to match the namespace
                Regex regex = new Regex(@"NAMESPACE\s+(\w+)");

                // Only the first match counts, and \w stops at characters such as a dot. A file
                // containing NAMESPACE Plant.Area therefore returns Plant.
                Match match = regex.Match(contents);

                if (match.Success)
                {
                    return match.Groups[1].Value;
                } 
                else 
                {
                    _log.Warn("Namespace not found");
                    // A missing namespace is not treated as an error: the caller gets an empty
                    // string and only a warning is logged.
                    return "";
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        public void Export(string targetDirectoryPath, [System.Runtime.InteropServices.Optional] bool keepFolderStructure)
        {
            try
            {
                // trim only .nvt from the file name
                string fileName = Path.GetFileNameWithoutExtension(_fileFullPath);
                string extension = "nvt";

                // Flat target path, used unless keepFolderStructure is true.
                string fullPath = BasicHelper.BuildPath(targetDirectoryPath, null, fileName, extension);

                if (keepFolderStructure)
                {
                    // Example: a source in C:\P\TYPES\A\B splits into C:, P, TYPES, A, B, so index
                    // is 2 and A, B become the nested groups. Without a TYPES segment, IndexOf
                    // returns -1 and every segment, drive included, is kept.
                    string[] folderStructure = Path.GetDirectoryName(_fileFullPath).Split('\\', '/');
                    int index = Array.IndexOf(folderStructure, "TYPES");

                    var availableNestedGroups = new System.Collections.Generic.List<string>();
                    for (int i = index + 1; i < folderStructure.Length; i++)
                        availableNestedGroups.Add(folderStructure[i]);

                    fullPath = BasicHelper.BuildPath(targetDirectoryPath, availableNestedGroups, fileName, extension);
                }

                // A file already at the target is removed first, so the export replaces it.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                // The target folder, nested groups included, is created before the copy writes
                // into it.
                Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(fullPath)));
                File.Copy(_fileFullPath, fullPath, true);
                _log.Info($"Named value type: {fileName} exported successfully");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }
    }
}
