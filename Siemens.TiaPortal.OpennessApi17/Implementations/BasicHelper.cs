using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <summary>
    /// Helpers for paths, the project tree, cross references and XML files shared by the wrappers.
    /// </summary>
    internal static class BasicHelper
    {
        /// <summary>
        /// Environment variable holding the password of the safety offline programs.
        /// </summary>
        internal const string SafetyPasswordVariable = "SAFETY_OFFLINE_PASSWORD";

        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();

        /// <summary>
        /// The file path of a name below the directory, with the folders of nameSpace between them.
        /// </summary>
        internal static string BuildPath(string targetDirectoryPath, IEnumerable<string> nameSpace, string name, string fileExtension)
        {
            var parts = new List<string> { NameToPathName(targetDirectoryPath) };
            parts.AddRange((nameSpace ?? Enumerable.Empty<string>()).Select(ToFileName));
            parts.Add(ToFileName(name) + "." + fileExtension);
            return Path.Combine(parts.ToArray());
        }

        /// <summary>
        /// Replaces the characters a path cannot hold by underscores.
        /// </summary>
        internal static string NameToPathName(string path)
        {
            return new string(path.Select(c => Path.GetInvalidPathChars().Contains(c) || "*?\"<>|".Contains(c) ? '_' : c).ToArray());
        }

        private static string ToFileName(string name)
        {
            return new string(name.Select(c => InvalidNameChars.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The folder names of a path such as "Group/Subgroup"; empty for no path.
        /// </summary>
        internal static ReadOnlyCollection<string> GetFolderStructure(string folderPath)
        {
            return (folderPath ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList().AsReadOnly();
        }

        /// <summary>
        /// The namespaces the XML file declares, by prefix.
        /// </summary>
        internal static Dictionary<string, string> GetNamespaces(string filePath)
        {
            return XDocument.Load(filePath).Root.Attributes().Where(a => a.IsNamespaceDeclaration)
                .ToDictionary(a => a.Name.LocalName, a => a.Value);
        }

        internal static ProjectBase GetParentProject(IEngineeringObject obj)
        {
            for (var parent = obj.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is ProjectBase project)
                {
                    return project;
                }
            }
            return null;
        }

        internal static PlcSoftware GetPlcSoftware(DeviceItem deviceItem)
        {
            return deviceItem.GetService<SoftwareContainer>()?.Software as PlcSoftware;
        }

        /// <summary>
        /// The device item of that name among the items and the items they hold.
        /// </summary>
        internal static DeviceItem GetDeviceByName(string name, DeviceItemComposition deviceItems)
        {
            foreach (DeviceItem deviceItem in deviceItems)
            {
                var found = deviceItem.Name == name ? deviceItem : GetDeviceByName(name, deviceItem.DeviceItems);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal static CrossReferences GetCrossReferences(CrossReferenceResult result)
        {
            var crossReferences = new CrossReferences();
            foreach (SourceObject source in result.Sources)
            {
                var sourceObject = new CrossReferenceSourceObject { Name = source.Name, Path = source.Path, TypeName = source.TypeName };
                foreach (ReferenceObject reference in source.References)
                {
                    var referenceObject = new CrossReferenceReferenceObject { Name = reference.Name, Path = reference.Path, TypeName = reference.TypeName };
                    referenceObject.Locations.AddRange(reference.Locations.Select(l => new CrossReferenceLocation { Name = l.Name, ReferenceLocation = l.ReferenceLocation }));
                    sourceObject.References.Add(referenceObject);
                }
                crossReferences.Sources.Add(sourceObject);
            }
            return crossReferences;
        }

        /// <summary>
        /// Logs on to the safety offline program of an F-CPU whose program has a password, with the
        /// password of the SAFETY_OFFLINE_PASSWORD environment variable. A wrong password throws.
        /// </summary>
        internal static void LoginToSafetyOfflineProgram(ILog log, DeviceItem deviceItem)
        {
            var safety = deviceItem.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
            if (safety == null || !safety.IsSafetyOfflineProgramPasswordSet || safety.IsLoggedOnToSafetyOfflineProgram)
            {
                return;
            }
            log.Info("Login to the safety offline program of " + deviceItem.Name);
            safety.LoginToSafetyOfflineProgram(ToSecureString(Environment.GetEnvironmentVariable(SafetyPasswordVariable)));
        }

        internal static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        internal static T ReadXml<T>(string filePath)
        {
            using var reader = XmlReader.Create(filePath);
            return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }

        internal static void WriteXml(string filePath, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            using var writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true });
            new DataContractSerializer(value.GetType()).WriteObject(writer, value);
        }
    }
}
