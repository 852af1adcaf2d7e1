/*
 * Wraps one engine library type folder so that remote clients can browse its direct subfolders and
 * types and find either by name. It derives from MarshalByRefObject directly, not from
 * BaseScripting, so it offers no delete operation. The listing methods build new wrappers on every
 * call and convert engine failures into OpennessAccessException, while the two Find methods wrap
 * the lookup result without that conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Class to access a library type folder
    /// </summary>
    public sealed class LibraryTypeFolder : MarshalByRefObject, ILibraryTypeFolder
    {
        #region Attributes

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeFolder _libraryTypeFolder;

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LibraryTypeFolder));

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="libraryTypeFolder"></param>
        internal LibraryTypeFolder(
            Siemens.Engineering.Library.Types.LibraryTypeFolder libraryTypeFolder)
        {
            // A null folder is rejected. FindFolder also reaches this check when its name lookup
            // returns null.
            _libraryTypeFolder = libraryTypeFolder ?? throw new ArgumentNullException("libraryTypeFolder");
        }

        /// <see cref="MarshalByRefObject.InitializeLifetimeService"/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting object alive without expiry.
            return null;
        }

        #endregion

        #region Getter and Setter

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryTypeFolder.GetName"/>
        public string GetName()
        {
            try
            {
                return _libraryTypeFolder.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryTypeFolder.GetFolders"/>
        public IReadOnlyList<ILibraryTypeFolder> GetFolders()
        {
            List<LibraryTypeFolder> folders = new List<LibraryTypeFolder>();

            try
            {
                List<Siemens.Engineering.Library.Types.LibraryTypeFolder> folderList = new List<Engineering.Library.Types.LibraryTypeFolder>();
                // Only direct subfolders are listed; deeper levels need further GetFolders calls
                // on the returned wrappers.
                folderList.AddRange(_libraryTypeFolder.Folders);

                foreach (var folder in folderList)
                {
                    folders.Add(new LibraryTypeFolder(folder));
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return folders.AsReadOnly();
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryTypeFolder.GetTypes"/>
        public IReadOnlyList<ILibraryType> GetTypes()
        {
            List<LibraryType> types = new List<LibraryType>();

            try
            {
                List<Siemens.Engineering.Library.Types.LibraryType> typeList = new List<Engineering.Library.Types.LibraryType>();
                // Only this folder's direct types are listed; types in subfolders are not
                // included.
                typeList.AddRange(_libraryTypeFolder.Types);

                foreach (var type in typeList)
                {
                    types.Add(new LibraryType(type));
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return types.AsReadOnly();
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryTypeFolder.FindLibraryType"/>
        public ILibraryType FindLibraryType(string name)
        {
            // The name is looked up among this folder's direct types only. A null result makes the
            // LibraryType constructor throw ArgumentNullException, and engine errors are not
            // converted here.
            return new LibraryType(_libraryTypeFolder.Types.Find(name));
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryTypeFolder.FindFolder"/>
        public ILibraryTypeFolder FindFolder(string name)
        {
            // The name is looked up among direct subfolders only. A null result makes this class's
            // constructor throw ArgumentNullException.
            return new LibraryTypeFolder(_libraryTypeFolder.Folders.Find(name));
        }

        #endregion


    }
}
