// Stand-in for the host's API (Siemens.Engineering.Multiuser): a project server is a local folder
// holding server.xml and one folder per server project; local sessions are copies of those.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.Multiuser
{
    public sealed class ProjectServer : EngineeringObject
    {
        private string _folder;

        public ProjectServer()
        {
            Define("Host", "");
            Define("Port", 0);
            Define("ServerName", "");
        }

        public string Host => Get<string>("Host");

        public int Port => Get<int>("Port");

        public string ServerName => Get<string>("ServerName");

        internal static ProjectServer Load(TiaPortal portal, string folder)
        {
            var server = new ProjectServer { Owner = portal, _folder = folder };
            Store.Read(server, XElement.Load(Path.Combine(folder, "server.xml")));
            return server;
        }

        public IReadOnlyList<string> GetServerProjects() =>
            Directory.GetDirectories(_folder).Where(d => File.Exists(ProjectFile(d))).Select(Path.GetFileName).OrderBy(n => n).ToList();

        private static string ProjectFile(string projectFolder) =>
            Path.Combine(projectFolder, Path.GetFileName(projectFolder) + ProjectComposition.Extension);

        public LocalSession CreateLocalSession(string projectName, string sessionName, string sessionDirectory)
        {
            var source = Path.Combine(_folder, projectName ?? "");
            if (!File.Exists(ProjectFile(source))) throw new EngineeringException($"The server '{ServerName}' has no project '{projectName}'.");
            var root = Environment.GetEnvironmentVariable("LOCAL_SESSION_ROOT") ?? Path.Combine(Path.GetTempPath(), "LocalSessions");
            var target = new DirectoryInfo(Path.Combine(root, sessionDirectory ?? "", sessionName));
            if (target.Exists) throw new EngineeringException($"The local session '{sessionName}' already exists.");
            target.Create();
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target.FullName, Path.GetFileName(file)));
            var session = new LocalSession { Name = sessionName, ServerProject = new FileInfo(ProjectFile(source)) };
            var portal = (TiaPortal)Owner;
            portal.LocalSessions.Add(session);
            session.Project = Project.Load(new FileInfo(Path.Combine(target.FullName, Path.GetFileName(ProjectFile(source)))), () => new Project { Owner = session }, null);
            return session;
        }
    }

    public sealed class LocalSessionComposition : Composition<LocalSession>
    {
        internal LocalSessionComposition(EngineeringObject owner) : base(owner) { }
    }

    public sealed class LocalSession : EngineeringObject
    {
        internal FileInfo ServerProject;

        public Project Project { get; internal set; }

        public void Save() => Project.Save();

        /// <summary>Closes the session and returns its mirror to the server's state.</summary>
        public void Close()
        {
            if (Composition == null) throw new EngineeringException($"The local session '{Name}' is not open.");
            Composition.Remove(this);
            Composition = null;
            ServerProject.CopyTo(Project.Path.FullName, true);
        }

        /// <summary>Writes the session's project to the server; returns the count of objects that are not consistent.</summary>
        public int CommitChanges(string comment)
        {
            Project.Save();
            Project.Path.CopyTo(ServerProject.FullName, true);
            File.AppendAllText(Path.Combine(ServerProject.DirectoryName, "history.txt"), $"{DateTime.Now:o} {Name}: {comment}{Environment.NewLine}");
            return Project.Descendants().Count(d => d.Has("IsConsistent") && !d.Get<bool>("IsConsistent"));
        }

        public override void Delete()
        {
            Close();
            Project.Path.Directory.Delete(true);
        }
    }
}
