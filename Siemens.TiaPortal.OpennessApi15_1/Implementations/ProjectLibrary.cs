/*
 * Wraps a TIA Portal Openness project library as a remotable IProjectLibrary that hands out its
 * type folder as a LibraryTypeFolder. Whichever constructor ran decides which of the two stored
 * library references GetTypeFolder reads.
 */
using System;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi15_1.Implementations;

public sealed class ProjectLibrary : MarshalByRefObject, IProjectLibrary
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly Siemens.Engineering.Library.ProjectLibrary _projectLibrary;
    private readonly Siemens.Engineering.Library.ILibrary _iProjectLibrary;
    private log4net.ILog _log = log4net.LogManager.GetLogger(type: typeof(ProjectLibrary));

    internal ProjectLibrary(Siemens.Engineering.Library.ProjectLibrary projectLibrary)
    {
        // A null argument fails here, at construction, rather than later in GetTypeFolder.
        _projectLibrary = projectLibrary ?? throw new ArgumentNullException(paramName: nameof(projectLibrary));
    }

    /// <summary>
    /// This path sets only _iProjectLibrary, leaving _projectLibrary null; GetTypeFolder reads it then.
    /// </summary>
    internal ProjectLibrary(IProjectLibrary projectLibrary)
    {
        // The cast throws InvalidCastException when the passed object does not also implement the
        // engineering ILibrary.
        _iProjectLibrary = (Siemens.Engineering.Library.ILibrary)projectLibrary;
    }

    [System.Security.SecurityCritical]
    public override object InitializeLifetimeService()
    {
        // A null lease means the remoting lifetime service never expires this proxy target.
        return null;
    }

    public ILibraryTypeFolder GetTypeFolder()
    {
        try
        {
            return new LibraryTypeFolder((_projectLibrary ?? _iProjectLibrary).TypeFolder);
        }
        catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
        {
            // Only engineering errors are converted to OpennessAccessException, with their message
            // trimmed; any other exception propagates unchanged.
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }
}
