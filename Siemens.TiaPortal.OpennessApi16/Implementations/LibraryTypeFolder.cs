/*
 * Wraps one folder of library types. It gives the folder's name, wraps its subfolders and types
 * anew on each call, and looks them up by name. The listings copy the Openness composition into a
 * list, wrap each entry and return a read-only view. The two Find methods pass the name straight
 * to Openness without the catch filter that the other members use.
 */
using Siemens.Engineering;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Wraps one library type folder. It derives from MarshalByRefObject directly rather than
    /// BaseScripting.
    /// </summary>
    public sealed class LibraryTypeFolder : MarshalByRefObject, ILibraryTypeFolder
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeFolder _libraryTypeFolder;
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LibraryTypeFolder));

        /// <summary>
        /// Refuses null, which is also what the Find methods rely on when a lookup comes back
        /// empty.
        /// </summary>
        internal LibraryTypeFolder(Siemens.Engineering.Library.Types.LibraryTypeFolder libraryTypeFolder )
        {
            _libraryTypeFolder = libraryTypeFolder ?? throw new ArgumentNullException(nameof(libraryTypeFolder));
        }

        #region Overrides - MarshalByRefObject

        /// <summary>
        /// A null lease keeps this remoting object alive for the life of its application domain.
        /// </summary>
        [System.Security.SecurityCritical]
        public override Object InitializeLifetimeService()
        {
           return null;
        }

        #endregion

        public string GetName()
        {
            try
            {
                return _libraryTypeFolder.Name;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        /// <summary>
        /// Each call returns new wrapper objects, so a folder obtained twice gives two distinct
        /// wrappers around the same Openness folder.
        /// </summary>
        public IReadOnlyList<ILibraryTypeFolder> GetFolders()
        {
            var folders = new List<LibraryTypeFolder>();
            try
            {
                var list = new List<Siemens.Engineering.Library.Types.LibraryTypeFolder>();
                list.AddRange(_libraryTypeFolder.Folders);

                foreach (var item in list)
                {
                    folders.Add(new LibraryTypeFolder(item));
                }
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }

            return folders.AsReadOnly();
        }

        /// <summary>
        /// Wraps each type in this folder only; types in subfolders are not included.
        /// </summary>
        public IReadOnlyList<ILibraryType> GetTypes()
        {
            var types = new List<LibraryType>();
            try
            {
                var list = new List<Siemens.Engineering.Library.Types.LibraryType>();
                list.AddRange(_libraryTypeFolder.Types);

                foreach (var item in list)
                {
                    types.Add(new LibraryType(item));
                }
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }

            return types.AsReadOnly();
        }

        /// <summary>
        /// If no type has this name and Find yields null, the LibraryType constructor throws
        /// ArgumentNullException instead of this method returning null.
        /// </summary>
        public ILibraryType FindLibraryType(string name)
        {
            return new LibraryType(_libraryTypeFolder.Types.Find(name));
        }

        /// <summary>
        /// A missing folder name fails the same way, through this class's own constructor guard.
        /// </summary>
        public ILibraryTypeFolder FindFolder(string name)
        {
            return new LibraryTypeFolder(_libraryTypeFolder.Folders.Find(name));
        }
   }
}
