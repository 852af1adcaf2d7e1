/*
 * Wraps the engineering API's PLC tag tables, tags and user constants behind the contract
 * interfaces, with all three sharing one export path in PlcDataBase. Export resolves the item's
 * name (and, on request, its chain of parent groups) into an XML file path, removes any old file
 * there, creates the target directory and then hands over to the subclass's InnerExport, which
 * maps the options through ParseOptions. Engineering exceptions raised while reading the name or
 * exporting are logged and rethrown as OpennessAccessException. A tag table hands out fresh PlcTag
 * and UserConstant wrappers over its children on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
    /// <inheritdoc />
    public abstract class PlcDataBase : BaseScripting, IPlcDataBase
    {
        /// <summary>
        /// The wrapped engineering object, kept beside the typed field each subclass holds for the
        /// same object.
        /// </summary>
        private readonly Engineering.IEngineeringObject _instance;
        /// <summary>
        /// Logger passed in by the subclass and used by the base methods GetName and Export.
        /// </summary>
        private log4net.ILog _log;

        /// <inheritdoc />
        public abstract string Name { get; }

        /// <summary>
        /// Initialize the <see cref="PlcDataBase"/>
        /// </summary>
        /// <param name="instance">internal object</param>
        /// <param name="log">Logging</param>
        /// <exception cref="ArgumentNullException"><paramref name="instance"/> is <see langword="null"/></exception>
        public PlcDataBase(Engineering.IEngineeringObject instance, log4net.ILog log)
            : base(instance)
        {
            // The null check on instance happens below, so a null log is accepted here and fails
            // only when an error or success is logged.
            _log = log;
            _instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        /// <summary>
        /// Transfer the export option to the Engineering specific data
        /// </summary>
        /// <param name="exportOptions">The <see cref="ExportOptions"/></param>
        /// <returns>The <see cref="Engineering.ExportOptions"/></returns>
        protected Engineering.ExportOptions ParseOptions(ExportOptions exportOptions)
        {
            // Maps each contract value to the engineering value of the same name, one to one. Any
            // other value, such as an integer cast to the enum, throws ArgumentOutOfRangeException
            // before the engineering export is called.
            return exportOptions switch
            {
                ExportOptions.WithDefaults => Engineering.ExportOptions.WithDefaults,
                ExportOptions.None => Engineering.ExportOptions.None,
                ExportOptions.WithReadOnly => Engineering.ExportOptions.WithReadOnly,
                _ => throw new ArgumentOutOfRangeException(nameof(exportOptions), exportOptions, null)
            };
        }

        /// <inheritdoc />
        public string GetName()
        {
            // Name is read from the wrapped engineering object, so reading it can raise
            // engineering errors; both kinds are turned into OpennessAccessException with the
            // message trimmed and logged at error level.
            try
            {
                return Name;
            }
            catch (Engineering.EngineeringException ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
            catch (Engineering.NonRecoverableException ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public void Export(ExportFormats format, string targetDirectoryPath,
            ExportOptions exportOptions, bool keepFolderStructure = default)
        {
            // The ExternalSource format never reaches the file logic below. ProgramBlock and UserDataType
            // generate a source file; every other subclass throws NotSupportedException, which escapes
            // unwrapped because it is raised outside the try block.
            if (format == ExportFormats.ExternalSource)
            {
                InnerGenerateExternalSource(targetDirectoryPath, keepFolderStructure);
                return;
            }

            // Without keepFolderStructure the file goes straight into the target directory as
            // "<name>.xml"; GetName here can already throw OpennessAccessException, outside the
            // try below.
            var fileName = BasicHelper.BuildPath(targetDirectoryPath, null, GetName(), "xml");

            if (keepFolderStructure)
            {
                // The parent group names, ordered outermost first, are passed to BuildPath in
                // place of null.
                fileName = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName(), GetName(), "xml");
            }
            // Any earlier export at the same path is removed first, so the new export replaces it.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Only the target directory, as converted by NameToPathName, is created here.
            Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));

            try
            {
                InnerExport(fileName, exportOptions);
                // GetName runs again inside the try, so an engineering error while reading the
                // name after export is also translated.
                _log.Info($"{GetName()} exported successfully");
            }
            catch (Engineering.EngineeringException ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
            catch (Engineering.NonRecoverableException ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Inner export
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <param name="exportOptions">The <see cref="ExportOptions"/></param>
        protected abstract void InnerExport(string filePath, ExportOptions exportOptions);

        /// <summary>
        /// Inner external source export
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path</param>
        /// <param name="keepFolderStructure">A value indicating whether the folder structure should be kept</param>
        protected abstract void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure = default);

        /// <summary>
        /// Inner get parent group name's method
        /// </summary>
        /// <returns></returns>
        protected abstract List<string> GetParentGroupName();
    }

    /// <inheritdoc cref="IPlcTagTable"/>
    public sealed class PlcTagTable : PlcDataBase, IPlcTagTable, IShowableEditor
    {
        /// <summary>
        /// Hides the raw engineering object from debugger views, so only the wrapper's members
        /// show.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Engineering.SW.Tags.PlcTagTable _plcTagTable;

        /// <summary>
        /// Separate from the base's private logger but obtained for the same type, so base and
        /// subclass messages share one logger name; a successful export logs twice, once here in
        /// InnerExport and once in Export.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PlcTagTable));

        /// <summary>
        /// Initialize an instance of <see cref="PlcTagTable"/>
        /// </summary>
        /// <param name="plcTagTable">internal PlcTagTable object</param>
        /// <exception cref="ArgumentNullException"><paramref name="plcTagTable"/> is <see langword="null"/></exception>
        internal PlcTagTable(Engineering.SW.Tags.PlcTagTable plcTagTable) : base(plcTagTable, log4net.LogManager.GetLogger(typeof(PlcTagTable)))
        {
            // The base constructor runs first on the same object, so a null argument is already
            // rejected there under the name instance.
            _plcTagTable = plcTagTable ?? throw new ArgumentNullException(nameof(plcTagTable));
        }

        /// <inheritdoc />
        public override string Name => _plcTagTable.Name;

        /// <inheritdoc />
        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            _plcTagTable.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"PLC tag table: {_plcTagTable.Name} exported successfully");
        }

        /// <inheritdoc />
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("PLC Tag table can not generate external source");
        }

        /// <inheritdoc />
        protected override List<string> GetParentGroupName()
        {
            // Unlike PlcTag and UserConstant, which walk their parents inline, the table delegates
            // the walk to a generic helper typed on the user-group class.
            return this.GetParentGroupName<Engineering.SW.Tags.PlcTagTableUserGroup>(_plcTagTable);
        }

        /// <summary>
        /// Dispose follows the engineering delete, so if Delete throws the wrapper is left
        /// undisposed.
        /// </summary>
        protected override void InnerDelete()
        {
            _plcTagTable.Delete();
            Dispose();
        }

        /// <inheritdoc />
        public IReadOnlyList<IPlcTag> GetPlcTags()
        {
            // Builds a new wrapper for each tag on every call; the returned list is a snapshot and
            // is empty, not null, for a table without tags.
            var plcTags = new List<PlcTag>();
            foreach (var plcTag in _plcTagTable.Tags)
            {
                plcTags.Add(new PlcTag(plcTag));
            }
            return plcTags;
        }

        /// <inheritdoc />
        public IReadOnlyList<IUserConstant> GetUserConstants()
        {
            // Same snapshot pattern as GetPlcTags, applied to the table's user constants.
            var plcConstants = new List<UserConstant>();
            foreach (var plcConstant in _plcTagTable.UserConstants)
            {
                plcConstants.Add(new UserConstant(plcConstant));
            }
            return plcConstants;
        }

        /// <inheritdoc />
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            // Always throws, whatever the arguments.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void ShowInEditor()
        {
            // Unlike GetName and Export, this catches every exception type, not just engineering
            // ones, and rethrows it as OpennessAccessException.
            try
            {
                _plcTagTable.ShowInEditor();
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
    }

    /// <inheritdoc cref="IPlcTag"/>
    public sealed class PlcTag : PlcDataBase, IPlcTag
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Engineering.SW.Tags.PlcTag _plcTag;

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PlcTag));

        /// <summary>
        /// Initialize an instance of <see cref="PlcTag"/>
        /// </summary>
        /// <param name="plcTag">internal PlcTag object</param>
        /// <exception cref="ArgumentNullException"><paramref name="plcTag"/> is <see langword="null"/></exception>
        internal PlcTag(Engineering.SW.Tags.PlcTag plcTag) : base(plcTag, log4net.LogManager.GetLogger(typeof(PlcTag)))
        {
            _plcTag = plcTag ?? throw new ArgumentNullException(nameof(plcTag));
        }

        /// <inheritdoc />
        public override string Name => _plcTag.Name;

        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            _plcTag.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"Plc Tag: {_plcTag.Name} exported successfully");
        }

        /// <inheritdoc />
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("PLC Tag can not generate external source");
        }

        /// <inheritdoc/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <inheritdoc />
        protected override List<string> GetParentGroupName()
        {
            // Walks up from the tag while the parent is a tag table or a tag table group,
            // inserting each name at index 0 so the list reads outermost first. Example: a tag in
            // table "Motors" inside group "Line1" gives ["Motors"], then ["Line1", "Motors"], and
            // the walk stops at the first parent of any other type. The tag's own table is
            // therefore included.
            var parentFolders = new List<string>();
            Engineering.IEngineeringObject parent = _plcTag.Parent;
            while (parent != null)
            {
                switch (parent)
                {
                    case Engineering.SW.Tags.PlcTagTable plcTagTable:
                        {
                            // The pattern match skips a null name without stopping the walk.
                            if (plcTagTable.Name is string name)
                            {
                                parentFolders.Insert(0, name);
                            }
                            // The next parent is read through the IEngineeringInstance interface.
                            parent = ((Engineering.IEngineeringInstance)plcTagTable).Parent;
                            break;
                        }
                    case Engineering.SW.Tags.PlcTagTableGroup plcTagTableGroup:
                        {
                            if (plcTagTableGroup.Name is string name)
                            {
                                parentFolders.Insert(0, name);
                            }
                            parent = ((Engineering.IEngineeringInstance)plcTagTableGroup).Parent;
                            break;
                        }
                    default:
                        {
                            // Any other parent type, or the root, ends the loop.
                            parent = null;
                            break;
                        }
                }
            }

            return parentFolders;
        }

        protected override void InnerDelete()
        {
            _plcTag.Delete();
            // As with the tag table, Dispose runs only after the engineering delete succeeds.
            Dispose();
        }
    }
    /// <inheritdoc cref="IUserConstant"/>
    public sealed class UserConstant : PlcDataBase, IUserConstant
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Engineering.SW.Tags.PlcUserConstant _userConstant;

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(UserConstant));

        /// <summary>
        /// Initialize an instance of <see cref="UserConstant"/>
        /// </summary>
        /// <param name="userConstant">internal UserConstant object</param>
        /// <exception cref="ArgumentNullException"><paramref name="userConstant"/> is <see langword="null"/></exception>
        internal UserConstant(Engineering.SW.Tags.PlcUserConstant userConstant)
            : base(userConstant, log4net.LogManager.GetLogger(typeof(UserConstant)))
        {
            // The base constructor has already rejected a null object under the name instance.
            _userConstant = userConstant ?? throw new ArgumentNullException(nameof(userConstant));
        }

        /// <inheritdoc/>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Null lease, as in PlcTag, so the remoting lifetime does not expire.
            return null;
        }

        /// <inheritdoc />
        public override string Name => _userConstant.Name;

        /// <inheritdoc />
        protected override void InnerExport(string filePath, ExportOptions exportOptions)
        {
            _userConstant.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"User constant: {_userConstant.Name} exported successfully");
        }

        /// <inheritdoc />
        protected override void InnerGenerateExternalSource(string targetDirectoryPath,
            bool keepFolderStructure = default)
        {
            // This exception escapes Export unwrapped, as the comment in Export describes.
            throw new NotSupportedException("User constant can not generate external source");
        }

        /// <inheritdoc />
        protected override List<string> GetParentGroupName()
        {
            // Same walk as PlcTag: names are collected outermost first up through tag tables and
            // tag table groups, stopping at the first other parent type.
            var parentFolders = new List<string>();
            Engineering.IEngineeringObject parent = _userConstant.Parent;
            while (parent != null)
            {
                switch (parent)
                {
                    case Engineering.SW.Tags.PlcTagTable plcTagTable:
                        {
                            if (plcTagTable.Name is string name)
                            {
                                parentFolders.Insert(0, name);
                            }
                            parent = ((Engineering.IEngineeringInstance)plcTagTable).Parent;
                            break;
                        }
                    case Engineering.SW.Tags.PlcTagTableGroup plcTagTableGroup:
                        {
                            if (plcTagTableGroup.Name is string name)
                            {
                                parentFolders.Insert(0, name);
                            }
                            parent = ((Engineering.IEngineeringInstance)plcTagTableGroup).Parent;
                            break;
                        }
                    default:
                        {
                            parent = null;
                            break;
                        }
                }
            }

            return parentFolders;
        }

        protected override void InnerDelete()
        {
            _userConstant.Delete();
            // The wrapper is disposed only after the constant has been removed from the project.
            Dispose();
        }
    }
}
