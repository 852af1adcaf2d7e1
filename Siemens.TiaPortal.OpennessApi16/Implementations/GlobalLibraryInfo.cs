/*
 * Exposes the name and path of a global library entry through the IGlobalLibraryInfo contract.
 * Both getters read the wrapped Openness object on each call. They turn an EngineeringException or
 * NonRecoverableException into an OpennessAccessException carrying the trimmed message, and other
 * exceptions pass through unchanged. No method here writes a log entry.
 */
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

using System;
using System.Diagnostics;
using System.IO;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class GlobalLibraryInfo : BaseScripting, IGlobalLibraryInfo
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibraryInfo _globalLibraryInfo;
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GlobalLibraryInfo));


        internal GlobalLibraryInfo(Siemens.Engineering.Library.GlobalLibraryInfo globalLibraryInfo)
            : base(globalLibraryInfo)
        {
            // A null info object is refused here, so every getter can assume a wrapped object.
            _globalLibraryInfo = globalLibraryInfo ?? throw new ArgumentNullException(nameof(globalLibraryInfo));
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

        public string GetName()
        {
            try
            {
                return _globalLibraryInfo.Name;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                // Only the trimmed message is kept; the original exception is not attached.
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }

        public FileInfo GetPath()
        {
            try
            {
                // Returns the FileInfo as Openness reports it; this wrapper does not check whether
                // the file exists.
                return _globalLibraryInfo.Path;
            }
            catch (Exception exc) when ((exc is EngineeringException) || (exc is NonRecoverableException))
            {
                throw new OpennessContracts.OpennessAccessException(exc.Message?.Trim());
            }
        }
    }
}
