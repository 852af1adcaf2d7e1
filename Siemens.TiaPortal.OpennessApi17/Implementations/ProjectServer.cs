using Siemens.Engineering;
using Siemens.Engineering.Multiuser;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using DLog = log4net.ILog;
using DLogManager = log4net.LogManager;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// This class encloses all functionality regarding the managaement of the ProjectServer.
    /// Additionally it implements the interface <see cref="IProjectServer"/>
    /// which make it available via DCOM communication.
    /// </summary>
    public sealed class ProjectServer : BaseScripting, IProjectServer
    {
        #region private members
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Multiuser.ProjectServer _projectServer;
        private DLog _log = DLogManager.GetLogger(typeof(ProjectServer));
        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectServer"/> class.
        /// </summary>
        /// <param name="projectServer"></param>
        /// <exception cref="ArgumentNullException"></exception>
        internal ProjectServer(Siemens.Engineering.Multiuser.ProjectServer projectServer) : base(projectServer)
        {
            // The base class receives the server object before this null check runs.
            _projectServer = projectServer ?? throw new ArgumentNullException(nameof(projectServer));
        }
        #endregion

        /// <summary>
        /// Returns the host of Project Server.
        /// </summary>
        /// <returns></returns>
        public string GetHost()
        {
            // Engineering errors are logged and passed on as an access exception with the trimmed
            // message.
            try
            {
                return _projectServer.Host;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// Returns the port of Project Server.
        /// </summary>
        /// <returns></returns>
        public int GetPort()
        {
            try
            {
                return _projectServer.Port;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// Returns the Server Name of Project Server.
        /// </summary>
        /// <returns></returns>
        public string GetServerName()
        {
            try
            {
                return _projectServer.ServerName;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }

        /// <summary>
        /// Writes host, port and name of the server to the log in one line.
        /// </summary>
        public void PrintInfo()
        {
            try
            {
                _log.Info($"Server project: {_projectServer.Host} Port:{_projectServer.Port} Name: {_projectServer.ServerName}");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException newE = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", newE);
                throw newE;
            }
        }
    }
}
