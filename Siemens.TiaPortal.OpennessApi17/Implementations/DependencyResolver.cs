/*
 * Gathers the block and source files under a folder and reads from each the block names it
 * declares and the names it refers to. It then imports them depth first, so that the files
 * providing a name go in before the file that uses it. The set of imported files is shared across
 * the whole run: it keeps any file from being imported twice and ends recursion on circular
 * references. Each file lands in the block group whose path mirrors its folder below the root, and
 * the first engineering error stops the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Imports the block files (.xml) and sources (.scl, .db) of a folder tree into block groups of
    /// the same names, each file after the files of the tree declaring the blocks it names in
    /// InstanceOfName or as the block a data block is an instance of, so that no reference is
    /// missing when it is imported.
    /// </summary>
    internal sealed class DependencyResolver
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DependencyResolver));

        private readonly DeviceItem _plcHardware;

        /// <summary>
        /// The PLC is used here only for its name in the import log; a null one is refused at once.
        /// </summary>
        internal DependencyResolver(DeviceItem plcHardware)
        {
            _plcHardware = plcHardware ?? throw new ArgumentNullException(nameof(plcHardware));
        }

        internal void ParseAndImport(PlcBlockGroup blockGroup, PlcExternalSourceGroup externalSourceGroup, string importRootDirectory)
        {
            // EndsWith is case-sensitive, so a file ending in ".XML" is left out. The ordinal sort
            // makes the import order repeatable, and every file is parsed once here before any
            // import starts.
            var files = Directory.GetFiles(importRootDirectory, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".xml") || f.EndsWith(".scl") || f.EndsWith(".db"))
                .OrderBy(f => f, StringComparer.Ordinal).Select(Dependencies).ToList();
            var imported = new HashSet<FileDependencies>();
            foreach (var file in files)
            {
                Import(file, files, imported, blockGroup, externalSourceGroup, importRootDirectory);
            }
        }

        private void Import(FileDependencies file, List<FileDependencies> files, HashSet<FileDependencies> imported, PlcBlockGroup root, PlcExternalSourceGroup externalSourceGroup, string rootDirectory)
        {
            // A file is marked before its dependencies are visited. With A referring to B and B to
            // A, Import(A) marks A and reaches B, where A is already marked; B is imported first
            // and then A.
            if (!imported.Add(file))
            {
                return;
            }
            // Any file declaring one of this file's referenced names counts. A name no file
            // declares, such as a block already in the project, adds no dependency.
            foreach (var dependency in files.Where(f => f.Declared.Intersect(file.Referenced).Any()))
            {
                Import(dependency, files, imported, root, externalSourceGroup, rootDirectory);
            }
            var relative = Path.GetRelativePath(rootDirectory, Path.GetDirectoryName(file.Path));
            // A file directly in the root gives "." and so no folders. "Motors/Conveyor/Belt.xml"
            // gives the groups Motors and then Conveyor, each found or created in turn.
            var folders = BasicHelper.GetFolderStructure(relative == "." ? null : relative);
            PlcBlockGroup group = folders.Aggregate(root, (g, folder) => g.Groups.Find(folder) ?? g.Groups.Create(folder));
            try
            {
                if (file.Path.EndsWith(".xml"))
                {
                    group.Blocks.Import(new FileInfo(file.Path), ImportOptions.Override, SWImportOptions.None);
                }
                else
                {
                    Plc.ImportSource(group, externalSourceGroup, file.Path);
                }
                _log.Info("Imported " + Path.GetFileNameWithoutExtension(file.Path) + " into " + _plcHardware.Name);
            }
            catch (EngineeringException ex)
            {
                _log.Error("ERROR: Import of " + file.Path + " failed: " + ex.Message);
                // Nothing above catches this, so the first failing file ends the whole import and
                // the files after it are left out.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        private static FileDependencies Dependencies(string filePath)
        {
            if (!filePath.EndsWith(".xml"))
            {
                // A source declares its blocks after their keyword, and a data block names the
                // block it is an instance of on a line of its own.
                var text = File.ReadAllText(filePath);
                // For a source with the line FUNCTION_BLOCK "Belt" and another line holding only
                // "Motor", Declared is [Belt] and Referenced is [Motor].
                return new FileDependencies { Path = filePath, Declared = Quoted(text, @"^\s*(?:ORGANIZATION_BLOCK|FUNCTION_BLOCK|FUNCTION|DATA_BLOCK)\s+""([^""]+)"""), Referenced = Quoted(text, @"^\s*""([^""]+)""\s*$") };
            }
            // An XML file declares the block named by its file name. It refers to the value of
            // every InstanceOfName attribute or element in it, with empty values dropped.
            var referenced = XElement.Load(filePath).DescendantsAndSelf()
                .SelectMany(e => e.Attributes("InstanceOfName").Select(a => a.Value).Concat(e.Name.LocalName == "InstanceOfName" ? new[] { e.Value } : new string[0]))
                .Where(n => n.Length > 0).ToList();
            return new FileDependencies { Path = filePath, Declared = new List<string> { Path.GetFileNameWithoutExtension(filePath) }, Referenced = referenced };
        }

        /// <summary>
        /// Yields the first capture group of each match, in text order, duplicates kept.
        /// </summary>
        private static List<string> Quoted(string text, string pattern) =>
            Regex.Matches(text, pattern, RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        /// <summary>
        /// Compared by reference in the imported set, which works because ParseAndImport creates
        /// one instance per file.
        /// </summary>
        private sealed class FileDependencies
        {
            internal string Path;
            internal List<string> Declared;
            internal List<string> Referenced;
        }
    }
}
