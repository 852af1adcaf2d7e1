using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Imports the block files (.xml) of a folder tree into block groups of the same names, each
    /// block after the blocks of the tree it names in InstanceOfName, so that no reference is
    /// missing when it is imported.
    /// </summary>
    internal sealed class DependencyResolver
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DependencyResolver));

        private readonly DeviceItem _plcHardware;

        internal DependencyResolver(DeviceItem plcHardware)
        {
            _plcHardware = plcHardware ?? throw new ArgumentNullException(nameof(plcHardware));
        }

        internal void ParseAndImport(PlcBlockGroup blockGroup, string importRootDirectory)
        {
            var files = Directory.GetFiles(importRootDirectory, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), Dependencies);
            var imported = new HashSet<string>();
            foreach (var name in files.Keys)
            {
                Import(name, files, imported, blockGroup, importRootDirectory);
            }
        }

        private void Import(string name, Dictionary<string, FileDependencies> files, HashSet<string> imported, PlcBlockGroup root, string rootDirectory)
        {
            if (!imported.Add(name))
            {
                return;
            }
            foreach (var dependency in files[name].Names.Where(files.ContainsKey))
            {
                Import(dependency, files, imported, root, rootDirectory);
            }
            var relative = Path.GetRelativePath(rootDirectory, Path.GetDirectoryName(files[name].Path));
            var folders = BasicHelper.GetFolderStructure(relative == "." ? null : relative);
            PlcBlockGroup group = folders.Aggregate(root, (g, folder) => (PlcBlockGroup)g.Groups.Find(folder) ?? g.Groups.Create(folder));
            try
            {
                group.Blocks.Import(new FileInfo(files[name].Path), ImportOptions.Override, SWImportOptions.None);
                _log.Info("Imported " + name + " into " + _plcHardware.Name);
            }
            catch (EngineeringException ex)
            {
                _log.Error("ERROR: Import of " + files[name].Path + " failed: " + ex.Message);
            }
        }

        private static FileDependencies Dependencies(string filePath)
        {
            var names = XElement.Load(filePath).DescendantsAndSelf()
                .SelectMany(e => e.Attributes("InstanceOfName").Select(a => a.Value).Concat(e.Name.LocalName == "InstanceOfName" ? new[] { e.Value } : new string[0]))
                .Where(n => n.Length > 0).ToList();
            return new FileDependencies { Path = filePath, Names = names };
        }

        private sealed class FileDependencies
        {
            internal string Path;
            internal List<string> Names;
        }
    }
}
