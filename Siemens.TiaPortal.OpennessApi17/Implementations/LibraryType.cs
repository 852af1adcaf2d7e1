/*
 * Wraps one engine library type for contract clients, exposing its GUID, name, author and
 * versions. The simple getters translate engine failures into OpennessAccessException. GetVersions
 * prints any exception to the console and rethrows it unchanged, and FindVersion lets parsing and
 * lookup errors escape as they are. Each GetVersions call builds new LibraryTypeVersion wrappers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Output-only class about a library type
    /// </summary>
    public class LibraryType: BaseScripting, ILibraryType
    {
        #region Attributes

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryType _libraryType;

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LibraryType));

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="libraryType">Instance of libraryType</param>
        internal LibraryType(
            Siemens.Engineering.Library.Types.LibraryType libraryType) : base(libraryType)
        {
            // A null engine type is rejected here. Callers that wrap a lookup result therefore get
            // ArgumentNullException when that lookup returns null.
            _libraryType = libraryType ?? throw new ArgumentNullException("libraryType");
        }

        /// <see cref="MarshalByRefObject.InitializeLifetimeService"/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <see cref="BaseScripting.InnerDelete"/>
        /// <exception cref="NotSupportedException">Deleting is not supported.</exception>
        protected override void InnerDelete()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Getter and Setter

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType.GetGuid"/>
        public Guid GetGuid()
        {
            try
            {
                return _libraryType.Guid;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType.GetName"/>
        public string GetName()
        {
            try
            {
                return _libraryType.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType.GetAuthor"/>
        public string GetAuthor()
        {
            try
            {
                return _libraryType.Author;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType.GetVersions"/>
        public IReadOnlyList<ILibraryTypeVersion> GetVersions()
        {
            List<LibraryTypeVersion> versions = new List<LibraryTypeVersion>();

            try
            {
                List<Siemens.Engineering.Library.Types.LibraryTypeVersion> versionsList = new List<Engineering.Library.Types.LibraryTypeVersion>();
                // The version composition is copied into a list and each entry is wrapped. The
                // result is a read-only view of a new list, so callers cannot change it.
                versionsList.AddRange(_libraryType.Versions);

                foreach (var version in versionsList)
                {
                    versions.Add(new LibraryTypeVersion(version));
                }
            }
            catch(Exception ex)
            {
                // Any exception, engine or not, is printed to the console and then rethrown with
                // its original stack trace.
                Console.WriteLine(ex);
                throw;
            }

            return versions.AsReadOnly();
        }

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType.FindVersion"/>
        public ILibraryTypeVersion FindVersion(string versionNumber)
        {
            // Version.Parse needs two to four numeric parts, such as "1.0.2"; a null, empty or
            // malformed string throws before the lookup runs.
            Version version = Version.Parse(versionNumber);
            return new LibraryTypeVersion(_libraryType.Versions.Find(version));
        }

        #endregion
    }
}
