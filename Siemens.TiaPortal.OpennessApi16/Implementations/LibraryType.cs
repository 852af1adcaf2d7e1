/*
 * Wraps one library type and exposes its GUID, name, author and versions. The simple getters
 * convert an EngineeringException or NonRecoverableException into an OpennessAccessException.
 * GetVersions instead writes any failure to the console and rethrows it unchanged, and FindVersion
 * has no exception handling. Version lists are first copied out of the Openness composition, and
 * then each entry is wrapped.
 */
using Siemens.Engineering;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public class LibraryType : BaseScripting, ILibraryType
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryType _libraryType;
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LibraryType));


        internal LibraryType(Siemens.Engineering.Library.Types.LibraryType libraryType)
            : base(libraryType)
        {
            // Refuses null, so every method can read the wrapped type directly.
            _libraryType = libraryType ?? throw new ArgumentNullException(nameof(libraryType));
        }

        #region Overrides - BaseScripting

        /// <summary>
        /// A null lease keeps this remoting object alive for the life of its application domain.
        /// </summary>
        [System.Security.SecurityCritical]
        public override Object InitializeLifetimeService()
        {
           return null;
        }

        #endregion

        public Guid GetGuid()
        {
            try
            {
                return _libraryType.Guid;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public string GetName()
        {
            try
            {
                return _libraryType.Name;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public string GetAuthor()
        {
            try
            {
                return _libraryType.Author;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        /// <summary>
        /// Copies the Versions composition into a list, wraps each entry and returns a read-only
        /// view, so callers cannot add to or remove from the result. A type with no versions gives
        /// an empty list.
        /// </summary>
        public IReadOnlyList<ILibraryTypeVersion> GetVersions()
        {
            List<LibraryTypeVersion> libTypeVersions = new List<LibraryTypeVersion>();

            try
            {
                var versionList = new List<Siemens.Engineering.Library.Types.LibraryTypeVersion>();
                versionList.AddRange(_libraryType.Versions);
                foreach (var version in versionList)
                {
                    libTypeVersions.Add(new LibraryTypeVersion(version));
                }
            }
            catch (Exception e)
            {
                // Every exception type is caught, written to the console and rethrown with throw;
                // so the original stack trace is kept and no OpennessAccessException wraps it.
                Console.WriteLine(e);
                throw;
            }


            return libTypeVersions.AsReadOnly();
        }

        /// <summary>
        /// Parses text such as "1.0.2" into Version(1, 0, 2) and looks that version up.
        /// Version.Parse throws on null or malformed text before Openness is called.
        /// </summary>
        public ILibraryTypeVersion FindVersion(string versionNumber)
        {
            Version version = Version.Parse(versionNumber);
            return new LibraryTypeVersion(_libraryType.Versions.Find(version));
        }


   }
}
