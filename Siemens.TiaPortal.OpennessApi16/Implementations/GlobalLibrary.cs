/*
 * Wraps one TIA Portal global library behind the IGlobalLibrary contract: it reads the library's
 * name, author, state, path and type folder, and it saves or archives the library. Each accessor
 * logs the call, reads the wrapped Openness object and turns an EngineeringException or
 * NonRecoverableException into an OpennessAccessException carrying only the trimmed message; any
 * other exception passes through untouched. Save and Archive act on the library as a
 * UserGlobalLibrary. Archive checks the name length, the path length and the target directory
 * before it touches the file system, and it may delete an existing archive file first. The two
 * update methods always throw NotSupportedException.
 */
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;

using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class GlobalLibrary : BaseScripting, IGlobalLibrary
    {
        /// <summary>
        /// Archive rejects archive names longer than this, so a name of 89 characters fails before
        /// any file system check.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        /// <summary>
        /// Archive compares this limit with the full directory path joined to the plain archive
        /// name.
        /// </summary>
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// The Openness library that the accessors, Save and Archive act on; it is also handed to
        /// BaseScripting.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibrary _globalLibrary;
        /// <summary>
        /// The portal instance passed in with the library; the constructor refuses null for it just
        /// as for the library.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.TiaPortal _portal;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GlobalLibrary));

        /// <summary>
        /// The base constructor receives the library before these null checks run; a null for
        /// either argument then ends construction with ArgumentNullException.
        /// </summary>
        internal GlobalLibrary(Siemens.Engineering.Library.GlobalLibrary globalLibrary, Siemens.Engineering.TiaPortal portal)
            : base(globalLibrary)
        {
            _globalLibrary = globalLibrary ?? throw new ArgumentNullException(nameof(globalLibrary));
            _portal = portal ?? throw new ArgumentNullException(nameof(portal));
        }

        #region Private Methods

        /// <summary>
        /// Searches a folder tree depth-first for types whose Name equals typeName exactly, using
        /// ordinal string comparison. In each folder only the first matching type is taken, and
        /// that folder's subfolders are then skipped; a folder with no match is searched further
        /// down. Every sibling folder is visited, so the list can hold several types with the same
        /// name. For example, folder A holding T and folder B with subfolder C holding T give [A.T,
        /// C.T]. An empty composition gives an empty list.
        /// </summary>
        private List<Siemens.Engineering.Library.Types.LibraryType> TraverseUserFolders(LibraryTypeUserFolderComposition userFolderComposition, string typeName)
        {
            var types = new List<Siemens.Engineering.Library.Types.LibraryType>();
            var folders = new List<Siemens.Engineering.Library.Types.LibraryTypeFolder>();
            // Copies the composition into a list so the loop walks a fixed snapshot.
            folders.AddRange(userFolderComposition);

            foreach (var folder in folders)
            {
                Siemens.Engineering.Library.Types.LibraryType foundType = null;
                var libraryTypes = new List<Siemens.Engineering.Library.Types.LibraryType>();

                var composition = folder.Types;
                if (composition.Count > 0)
                {
                    libraryTypes.AddRange(composition);
                    foundType = libraryTypes.Find((Siemens.Engineering.Library.Types.LibraryType libType) => libType.Name == typeName);
                    if (foundType is not null)
                    {
                        types.Add(foundType);
                    }
                }

                // A match in this folder stops the descent into its subfolders.
                if (foundType is null)
                {
                    var subFolders = folder.Folders;
                    if (subFolders.Count > 0)
                    {
                        types.AddRange(TraverseUserFolders(subFolders, typeName));
                    }
                }
            }

            return types;
        }


        #endregion

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the object stays reachable across
        /// the application domain boundary for as long as the domain lives.
        /// </summary>
        [System.Security.SecurityCritical]
        public override Object InitializeLifetimeService()
        {
            _log.Info("Initialize...");
           return null;
        }

        /// <summary>
        /// Reads the name from Openness on each call; nothing is cached in this wrapper.
        /// </summary>
        public string GetName()
        {
            _log.Info("");

            try
            {
                return _globalLibrary.Name;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                // Only the trimmed message is carried over; the original exception is not attached
                // as the inner exception.
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public string GetAuthor()
        {
            _log.Info("");

            try
            {
                return _globalLibrary.Author;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public bool IsModified()
        {
            _log.Info("");

            try
            {
                return _globalLibrary.IsModified;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public bool IsReadOnly()
        {
            _log.Info("");

            try
            {
                return _globalLibrary.IsReadOnly;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Archive takes the archive file's extension from this same path.
        /// </summary>
        public FileInfo GetPath()
        {
            _log.Info("");

            try
            {
                return _globalLibrary.Path;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Each call builds a new wrapper. A missing type folder comes back as null rather than as
        /// a wrapper, because the wrapper's constructor refuses null.
        /// </summary>
        public ILibraryTypeFolder GetTypeFolder()
        {
            _log.Info("");

            try
            {
                if (_globalLibrary.TypeFolder is null)
                {
                    return null;
                }

                return new LibraryTypeFolder(_globalLibrary.TypeFolder);
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                var exception = new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the arguments; none of them is read.
        /// </summary>
        public void UpdateLibrary([System.Runtime.InteropServices.Optional] string typeName, [System.Runtime.InteropServices.Optional] string libraryName, UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Like UpdateLibrary, this always throws, whatever the modes given.
        /// </summary>
        public void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }
        /// <summary>
        /// Saving needs the wrapped library to be a UserGlobalLibrary; the other library kinds
        /// are refused.
        /// </summary>
        public void Save()
        {
            // The OpennessAccessException raised for a library that is not a UserGlobalLibrary
            // does not match the catch filter below, so it leaves the method without a log entry.
            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary
                    ?? throw new OpennessContracts.OpennessAccessException("The library " + _globalLibrary.Name + " cannot be saved.")).Save();
                _log.Info("Library saved!");
            }
            catch (Exception e) when ((e is EngineeringException) || (e is NonRecoverableException))
            {
                _log.Error(e.Message?.Trim() ?? "");
                throw new OpennessContracts.OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Writes a compressed archive of the library into targetDirectoryPath. The checks run in
        /// this order: the path must not be blank, the name must not be too long, the combined path
        /// must not be too long, the directory must exist, no subdirectory may carry the plain
        /// name, and an old archive file is handled last. Only after all of them pass is Openness
        /// called.
        /// </summary>
        public void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            // Empty and whitespace-only paths are refused as well as null, and each of these cases
            // throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");
            }

            var directory = new DirectoryInfo(targetDirectoryPath);
            // Checked against the plain name, not the final file name, which also carries ".z" and
            // the library extension.
            if (Path.Combine(directory.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
            }

            // Existence is checked after the length tests, so an overlong path that also does not
            // exist reports its length first.
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }

            // A subdirectory named exactly like the plain archive name blocks archiving, even
            // though the file written carries an extra extension.
            if (Directory.Exists(Path.Combine(directory.FullName, archiveName)))
            {
                throw new InvalidOperationException("The archive " + archiveName + " cannot be stored next to a directory with the same name.");
            }

            // Substring(1) drops the leading dot of the library's extension. For example, the name
            // "Lib" and a library file "x.ext" give "Lib.zext".
            string zipArchiveName = archiveName + ".z" + _globalLibrary.Path.Extension.Substring(1);
            var archivePath = Path.Combine(directory.FullName, zipArchiveName);
            // With deleteExistingArchive set, the old file is removed before Openness archives, so
            // a failing archive call leaves no archive file behind.
            if (File.Exists(archivePath))
            {
                if (deleteExistingArchive)
                {
                    _log.Info("Delete existing archive file: " + archivePath);
                    File.Delete(archivePath);
                }
                else
                {
                    _log.Error("The archive " + archivePath + " already exists.");
                    throw new InvalidOperationException("The archive " + archivePath + " already exists.");
                }
            }

            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Archive(directory, zipArchiveName, LibraryArchivationMode.DiscardRestorableDataAndCompressed);
                _log.Info("Successfully archived project " + zipArchiveName);
            }
            catch (Exception e) when ((e is EngineeringException) || (e is NonRecoverableException))
            {
                _log.Error(e.Message?.Trim() ?? "");
                throw new OpennessContracts.OpennessAccessException(e.Message?.Trim());
            }
        }
    }
}
