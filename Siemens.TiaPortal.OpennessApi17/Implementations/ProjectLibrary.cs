/*
 * Exposes a project library from the engineering API through the IProjectLibrary contract. Because
 * it derives from MarshalByRefObject and returns no lease, it can be used across application
 * domains. Its single operation wraps the library's type folder in a LibraryTypeFolder and
 * converts engineering exceptions into OpennessAccessException.
 */
using System;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    public sealed class ProjectLibrary : MarshalByRefObject, IProjectLibrary 
    {
        private readonly global::Siemens.Engineering.Library.ProjectLibrary _projectLibrary;
        private readonly global::Siemens.Engineering.Library.ILibrary _iProjectLibrary;

        ILog _log = LogManager.GetLogger(typeof(ProjectLibrary));

        internal ProjectLibrary(global::Siemens.Engineering.Library.ProjectLibrary projectLibrary)
        {
            // Only this constructor checks for null. The other one casts its argument into
            // _iProjectLibrary and leaves _projectLibrary null.
            _projectLibrary = projectLibrary ?? throw new ArgumentNullException("projectLibrary");
        }

        internal ProjectLibrary(IProjectLibrary projectLibrary)
        {
            _iProjectLibrary = (global::Siemens.Engineering.Library.ILibrary)projectLibrary;
        }

        /// <summary>
        /// Returning null gives the remoted object an unlimited lifetime, so a client's proxy does
        /// not expire through a lease timeout.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public ILibraryTypeFolder GetTypeFolder()
        {
            try
            {
                // An instance built from IProjectLibrary reads the folder of that library.
                return new LibraryTypeFolder((_projectLibrary ?? _iProjectLibrary).TypeFolder);
            }
            catch (global::Siemens.Engineering.EngineeringException engEx)
            {
                // Unlike the PLC object wrappers, this one converts both engineering exception
                // types without logging them.
                throw new OpennessAccessException(engEx.Message?.Trim());
            }
            catch (global::Siemens.Engineering.NonRecoverableException engEx)
            {
                throw new OpennessAccessException(engEx.Message?.Trim());
            }
        }
    }
}
