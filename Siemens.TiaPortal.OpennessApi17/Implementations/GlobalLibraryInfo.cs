/*
 * Read-only wrapper over an engine global library info entry that gives contract clients the
 * library's name and file location. Both getters convert engine failures into
 * OpennessAccessException carrying the trimmed message and let other exceptions pass through;
 * deletion is refused with NotSupportedException.
 */
using System;
using System.Diagnostics;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Output-only class about a global library
    /// </summary>
    public sealed class GlobalLibraryInfo : BaseScripting, IGlobalLibraryInfo
    {
        #region Attributes
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibraryInfo _globalLibraryInfo;
        private ILog _log = LogManager.GetLogger(typeof(GlobalLibraryInfo));
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="globalLibraryInfo">Instance of globalLibraryInfo</param>
        internal GlobalLibraryInfo(
            Siemens.Engineering.Library.GlobalLibraryInfo globalLibraryInfo) : base(globalLibraryInfo)
        {
            // The engine object is required, so a null argument fails here at construction rather
            // than on the first getter call.
            _globalLibraryInfo = globalLibraryInfo ?? throw new ArgumentNullException("globalLibraryInfo");
        }

        /// <see cref="MarshalByRefObject.InitializeLifetimeService"/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting object alive without expiry.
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

        /// <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IGlobalLibraryInfo.GetName"/>
        public string GetName()
        {
            try
            {
                return _globalLibraryInfo.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // No logging happens here; only the converted exception reaches the caller.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// The location of the library file.
        /// </summary>
        public System.IO.FileInfo GetPath()
        {
            try
            {
                return _globalLibraryInfo.Path;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        #endregion
    }
}
