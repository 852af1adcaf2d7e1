/*
 * Wraps one version of a library type and exposes its author, GUID, modification time, state,
 * owning type and version number. Every getter reads the Openness object on each call. Each
 * converts an EngineeringException or NonRecoverableException into an OpennessAccessException
 * carrying the trimmed message, and other exceptions propagate unchanged.
 */
using Siemens.Engineering;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Diagnostics;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public class LibraryTypeVersion : BaseScripting, ILibraryTypeVersion
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeVersion _libraryTypeVersion;
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LibraryTypeVersion));


        internal LibraryTypeVersion(Siemens.Engineering.Library.Types.LibraryTypeVersion libraryTypeVersion)
            : base(libraryTypeVersion)
        {
            // Refuses null, so every getter can read the wrapped version directly.
            _libraryTypeVersion = libraryTypeVersion ?? throw new ArgumentNullException(nameof(libraryTypeVersion));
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

        public string GetAuthor()
        {
            try
            {
                 return _libraryTypeVersion.Author;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public Guid GetGuid()
        {
            try
            {
                return _libraryTypeVersion.Guid;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public DateTime GetModifiedDate()
        {
            try
            {
                // The DateTime is returned as Openness gives it, with no time zone conversion
                // here.
                return _libraryTypeVersion.ModifiedDate;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public OpennessContracts.Enums.LibraryTypeVersionState GetState()
        {
            try
            {
                // The cast keeps the numeric value, so the contract enum must match the Openness
                // enum member by member; a value with no match passes through as an undefined
                // contract value.
                return (OpennessContracts.Enums.LibraryTypeVersionState)_libraryTypeVersion.State;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public ILibraryType GetTypeObject()
        {
            try
            {
                // Builds a new wrapper for the type that owns this version on each call, so two
                // calls give two distinct wrapper objects.
                return new LibraryType(_libraryTypeVersion.TypeObject);
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public Version GetVersionNumber()
        {
            try
            {
                return _libraryTypeVersion.VersionNumber;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }
    }
}
