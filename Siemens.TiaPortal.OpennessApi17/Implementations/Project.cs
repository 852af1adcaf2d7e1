/*
 * Wraps an opened TIA Portal project, reached either directly or through a local session, behind
 * the IProject contract. Save, Close and Delete go through the session when one is present, while
 * Archive and SaveAs reject a session and work on the plain project. Argument and file checks
 * throw standard exceptions before the project is touched, and failures raised by the engineering
 * API are mostly rethrown as OpennessAccessException. The device queries share GetAllDevices,
 * which walks top-level devices, every nested device group and the ungrouped group. Transactions
 * start with StartTransaction and end with EndTransaction or are renamed with UpdateTransaction,
 * and the exclusive access and transaction fields are set and cleared as a pair.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Cax;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.SW;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
	public sealed class Project : BaseScripting, IProject
	{
		/// <summary>
		/// Only Dispose(bool) reads or sets this flag.
		/// </summary>
		private bool _disposed;

		private ILog _log = LogManager.GetLogger(typeof(Project));

		/// <summary>
		/// Upper bound on the folder name SaveAs accepts. The full target path is limited
		/// separately by MaxTiaPortalProjectPathLength.
		/// </summary>
		private const int MaxTiaPortalProjectNameLength = 94;

		/// <summary>
		/// Limit on the directory's full name joined with the project name in SaveAs.
		/// </summary>
		private const int MaxTiaPortalProjectPathLength = 143;

		/// <summary>
		/// Upper bound on the archive name Archive accepts, counted before the archive extension is
		/// appended. An 88-character name passes and an 89-character name is rejected.
		/// </summary>
		private const int MaxTiaPortalArchiveNameLength = 88;

		/// <summary>
		/// Limit on the directory's full name joined with the bare archive name, without the
		/// extension, as checked in Archive.
		/// </summary>
		private const int MaxTiaPortalArchivePathLength = 251;

		/// <summary>
		/// Held only while a transaction is open. StartTransaction sets it together with
		/// _transaction, and EndTransaction disposes and clears both. Both fields being non-null is
		/// how the transaction methods detect an open transaction.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ExclusiveAccess _exclusiveAccess;

		private Transaction _transaction;

		/// <summary>
		/// Read only by OpenTopologyEditor and OpenNetworkEditor, which act only when the portal
		/// runs with a user interface.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TiaPortalMode _tiaPortalMode;

		/// <summary>
		/// May be null. When it is set, Save, Close and Delete go through the session, and Archive
		/// and SaveAs throw NotSupportedException.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly LocalSession _tiaSession;

		/// <summary>
		/// Never null after construction. When no session is present, it is cast to
		/// Siemens.Engineering.Project for save, close, archive, save-as and delete.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly ProjectBase _tiaProject;

		/// <summary>
		/// The session may be null but the project may not. The base class receives the same
		/// project object.
		/// </summary>
		internal Project(TiaPortalMode tiaPortalMode, LocalSession tiaSession, ProjectBase tiaProject)
			: base(tiaProject)
		{
			_tiaPortalMode = tiaPortalMode;
			_tiaSession = tiaSession;
			_tiaProject = tiaProject ?? throw new ArgumentNullException("tiaProject");
		}

		/// <summary>
		/// Returning null from this remoting hook gives the object an unlimited lease, so a remote
		/// proxy to it does not expire.
		/// </summary>
		[SecurityCritical]
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Forwards the base class's delete hook to Delete, so deleting through the base also
		/// closes the project and removes its folder.
		/// </summary>
		protected override void InnerDelete()
		{
			Delete();
		}

		/// <summary>
		/// Walks up the parent chain to the owning TiaPortal, then wraps it with its current
		/// process and the same session this project was opened with.
		/// </summary>
		public IPortal GetPortal()
		{
			try
			{
				_log.Info("Get TIA Portal process...");
				Siemens.Engineering.TiaPortal parentPortal = GetParentPortal(_tiaProject);
				return new Portal(parentPortal.GetCurrentProcess(), parentPortal, _tiaSession);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// With a session, the session is saved rather than the project object.
		/// </summary>
		public void Save()
		{
			try
			{
				_log.Info("Save project...");
				if (_tiaSession != null)
				{
					_tiaSession.Save();
				}
				else
				{
					((Siemens.Engineering.Project)_tiaProject).Save();
				}
				_log.Info("Project saved!");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Closes through the session when one exists, otherwise through the project. The wrapper
		/// is not marked disposed here.
		/// </summary>
		public void Close()
		{
			try
			{
				if (_tiaSession != null)
				{
					_tiaSession.Close();
				}
				else
				{
					((Siemens.Engineering.Project)_tiaProject).Close();
				}
				_log.Info("Project closed!");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Writes the block-compilation simulation flag only when it differs from the requested
		/// value, so a call that changes nothing neither touches the project nor logs.
		/// </summary>
		public void SetSimulationSupport(bool value)
		{
			try
			{
				if (_tiaProject.IsSimulationDuringBlockCompilationEnabled != value)
				{
					_tiaProject.IsSimulationDuringBlockCompilationEnabled = value;
					_log.Info($"Set Simulation Support to: {value}");
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Checks the name and path lengths, that the directory exists and that nothing clashes
		/// with the archive name before touching the project. It then writes a compressed archive
		/// with restorable data discarded and returns the archive's full path.
		/// </summary>
		public string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
		{
			if (string.IsNullOrWhiteSpace(targetDirectoryPath))
			{
				throw new ArgumentNullException("targetDirectoryPath");
			}
			if (archiveName.Length > MaxTiaPortalArchiveNameLength)
			{
				throw new ArgumentOutOfRangeException("archiveName", "The archive name is too long");
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(targetDirectoryPath);
			// For example, directory C:\Arc with name Plant gives C:\Arc\Plant, 12 characters,
			// against the 251 limit. The extension added later is not counted.
			if (Path.Combine(directoryInfo.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
			{
				throw new ArgumentOutOfRangeException("targetDirectoryPath", "The archive path is too long.");
			}
			if (!directoryInfo.Exists)
			{
				throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
			}
			// A folder with exactly the bare archive name blocks archiving, even though the
			// archive file itself will carry an extension.
			if (Directory.Exists(Path.Combine(directoryInfo.FullName, archiveName)))
			{
				throw new InvalidOperationException("The archive " + archiveName + " cannot be stored next to a directory with the same name.");
			}
			// The archive extension is "z" followed by the project file's extension without its
			// dot. A project file ending in .ap17 with the name Plant therefore gives Plant.zap17.
			string archiveFileName = archiveName + ".z" + _tiaProject.Path.Extension.Substring(1);
			string archiveFilePath = Path.Combine(directoryInfo.FullName, archiveFileName);
			// An existing archive file is removed first only when deleteExistingArchive is true.
			// Otherwise the call fails before archiving anything.
			if (File.Exists(archiveFilePath))
			{
				if (deleteExistingArchive)
				{
					_log.Info("Delete existing archive file: " + archiveFilePath);
					File.Delete(archiveFilePath);
				}
				else
				{
					_log.Error("The archive " + archiveFilePath + " already exists.");
					throw new InvalidOperationException("The archive " + archiveFilePath + " already exists.");
				}
			}
			try
			{
				if (_tiaSession != null)
				{
					// NotSupportedException is not matched by the catch filter below, so it
					// reaches the caller unwrapped.
					throw new NotSupportedException("Local sessions cannot be archived in this API version.");
				}
				((Siemens.Engineering.Project)_tiaProject).Archive(directoryInfo, archiveFileName, ProjectArchivationMode.DiscardRestorableDataAndCompressed);
				_log.Info("Successfully archived project " + archiveFileName);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error(ex.Message?.Trim() ?? "");
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			return archiveFilePath;
		}

		/// <summary>
		/// Saves the project into a new folder named projectName under targetDirectoryPath. It
		/// returns the project's path as read from the project object after the save, rather than a
		/// path built here.
		/// </summary>
		public string SaveAs(string targetDirectoryPath, string projectName)
		{
			if (string.IsNullOrWhiteSpace(targetDirectoryPath))
			{
				throw new ArgumentNullException("targetDirectoryPath");
			}
			if (projectName.Length > MaxTiaPortalProjectNameLength)
			{
				throw new ArgumentOutOfRangeException("projectName", "The project name is too long.");
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(targetDirectoryPath);
			// For example, C:\Proj joined with Line1 gives C:\Proj\Line1, 13 characters, against
			// the 143 limit.
			if (Path.Combine(directoryInfo.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
			{
				throw new ArgumentOutOfRangeException("targetDirectoryPath", "The project path is too long.");
			}
			if (!directoryInfo.Exists)
			{
				throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
			}
			string projectPath = Path.Combine(directoryInfo.FullName, projectName);
			// An existing folder with the project name is rejected before any save is attempted.
			if (Directory.Exists(projectPath))
			{
				throw new InvalidOperationException("The project " + projectName + " already exists.");
			}
			try
			{
				if (_tiaSession != null)
				{
					// Thrown inside the try but outside the catch filter, so callers receive
					// NotSupportedException itself.
					throw new NotSupportedException("Local sessions cannot be saved as another name in this API version.");
				}
				((Siemens.Engineering.Project)_tiaProject).SaveAs(new DirectoryInfo(projectPath));
				return _tiaProject.Path.FullName;
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Exports the whole project as AutomationML through the project's CaxProvider and returns
		/// the provider's result. Both target files must be new and carry .aml and .log extensions
		/// respectively.
		/// </summary>
		public bool ExportCaxData(string exportFilePath, string logFilePath)
		{
			if (string.IsNullOrWhiteSpace(exportFilePath))
			{
				throw new ArgumentNullException("exportFilePath");
			}
			if (string.IsNullOrWhiteSpace(logFilePath))
			{
				throw new ArgumentNullException("logFilePath");
			}
			FileInfo fileInfo = new FileInfo(exportFilePath);
			// Existence is checked before the extension, so an existing file of any type fails
			// with InvalidOperationException first.
			if (File.Exists(fileInfo.FullName))
			{
				throw new InvalidOperationException("The AML file " + exportFilePath + " already exists.");
			}
			if (!fileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("The file type is not supported.");
			}
			FileInfo logFileInfo = new FileInfo(logFilePath);
			if (File.Exists(logFileInfo.FullName))
			{
				throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
			}
			if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("The file type is not supported.");
			}
			try
			{
				return _tiaProject.GetService<CaxProvider>().Export(_tiaProject, fileInfo, logFileInfo);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Imports an AutomationML file into the project and returns the provider's result. The
		/// import file must already exist and end in .aml, while the log file must be new and end
		/// in .log.
		/// </summary>
		public bool ImportCaxData(string importFilePath, string logFilePath)
		{
			if (string.IsNullOrWhiteSpace(importFilePath))
			{
				throw new ArgumentNullException("importFilePath");
			}
			if (string.IsNullOrWhiteSpace(logFilePath))
			{
				throw new ArgumentNullException("logFilePath");
			}
			FileInfo fileInfo = new FileInfo(importFilePath);
			// FileNotFoundException is raised with a null message and the given path as its file
			// name.
			if (!File.Exists(fileInfo.FullName))
			{
				throw new FileNotFoundException(null, importFilePath);
			}
			if (!fileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("The file type is not supported.");
			}
			FileInfo logFileInfo = new FileInfo(logFilePath);
			if (File.Exists(logFileInfo.FullName))
			{
				throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
			}
			if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("The file type is not supported.");
			}
			try
			{
				// The import always uses CaxImportOptions.RetainTiaDevice. No other option can be
				// chosen through this method.
				return _tiaProject.GetService<CaxProvider>().Import(fileInfo, logFileInfo, CaxImportOptions.RetainTiaDevice);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Opens the hardware editor in topology view. Without a user interface the call returns
		/// silently, and only engineering failures raise an exception.
		/// </summary>
		public void OpenTopologyEditor()
		{
			try
			{
				if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
				{
					_tiaProject.ShowHwEditor(View.Topology);
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Same as OpenTopologyEditor, but with the network view.
		/// </summary>
		public void OpenNetworkEditor()
		{
			try
			{
				if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
				{
					_tiaProject.ShowHwEditor(View.Network);
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Looks only at first-level items of devices in _tiaProject.Devices, not at grouped
		/// devices. For each CPU with the web server activated, it generates user-defined page
		/// blocks from the configured HTML directory, default page and application name, using the
		/// Override option.
		/// </summary>
		public void WebBlockGenerate()
		{
			_log.Info("Web DB generation ......");
			foreach (Device device in _tiaProject.Devices)
			{
				foreach (DeviceItem deviceItem in device.DeviceItems)
				{
					if (deviceItem.Classification != DeviceItemClassifications.CPU)
					{
						continue;
					}
					try
					{
						WebserverUserDefinedPages service = deviceItem.GetService<WebserverUserDefinedPages>();
						// Attributes are read through Convert, so a null WebserverActivate reads
						// as false and null string attributes read as empty strings.
						if (Convert.ToBoolean(deviceItem.GetAttribute("WebserverActivate")))
						{
							DirectoryInfo htmlDirectory = new DirectoryInfo(Convert.ToString(deviceItem.GetAttribute("WebserverHTMLDirectory")));
							FileInfo defaultPage = new FileInfo(Convert.ToString(deviceItem.GetAttribute("WebserverDefaultHTMLPage")));
							string appName = Convert.ToString(deviceItem.GetAttribute("WebserverApplicationName"));
							service.GenerateBlocks(htmlDirectory, defaultPage, appName, WebDBGenerateOptions.Override);
							_log.Info("Web Server UserDefinedPages Blocks Generate :");
						}
						else
						{
							_log.Info("Warning: Web server is not Activate!");
						}
					}
					catch (Exception ex)
					{
						// Any failure is logged and ends the whole method, so CPUs after the
						// failing one are not processed and the caller sees no exception.
						_log.Error("Warning: Web server UserDefinedPages Service :" + ex.Message);
						return;
					}
				}
			}
		}

		/// <summary>
		/// With full set to true, each first-level item of every device from GetAllDevices gets
		/// firmware and device version upgraded; otherwise only the firmware is upgraded.
		/// Exceptions from the upgrader itself are not caught here and reach the caller unchanged.
		/// </summary>
		public void UpgradeHardware(bool full)
		{
			_log.Info("Start upgrading the hardware");
			HwUpgrader hwUpgrader = new HwUpgrader();
			List<Device> allDevices = GetAllDevices();
			foreach (Device device in allDevices)
			{
				foreach (DeviceItem deviceItem in device.DeviceItems)
				{
					// The safety offline program is logged into for each item before it is
					// upgraded. A failure ends the whole run with an error, and items upgraded
					// earlier stay upgraded.
					try
					{
						BasicHelper.LoginToSafetyOfflineProgram(_log, deviceItem);
					}
					catch (Exception ex)
					{
						_log.Error("ERROR: Upgrading the hardware was not possible" + ex.ToString());
						throw new OpennessAccessException(ex.Message?.Trim());
					}
					if (full)
					{
						hwUpgrader.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
					}
					else
					{
						hwUpgrader.UpgradeHardwareFirmwareOnly(deviceItem);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes the module description of each first-level device item that offers
		/// ModuleDescriptionUpdater and reports CanUpdate. A failed update is logged and the loop
		/// moves on, so one bad item does not stop the rest.
		/// </summary>
		public void UpdateModuleDescription()
		{
			List<Device> allDevices = GetAllDevices();
			foreach (Device device in allDevices)
			{
				foreach (DeviceItem deviceItem in device.DeviceItems)
				{
					ModuleDescriptionUpdater service = deviceItem.GetService<ModuleDescriptionUpdater>();
					if (service == null)
					{
						continue;
					}
					// The start message is logged before the CanUpdate check, so it also appears
					// for items that are then skipped.
					_log.Info("Start updating ModuleDescription for device:   " + deviceItem.Name);
					if (!service.CanUpdate)
					{
						continue;
					}
					try
					{
						service.UpdateModuleDescription();
						_log.Info("Upgrade ModuleDescription successful:   " + deviceItem.Name);
					}
					catch (Exception ex)
					{
						_log.Error("ERROR: Upgrade Module Description failed :" + deviceItem.Name);
						_log.Error(ex.ToString() ?? "");
					}
				}
			}
		}

		/// <summary>
		/// Collects CPUs at two depths of every device from GetAllDevices: items directly under the
		/// device, then children of non-CPU items. For example, a CPU mounted under a rack item is
		/// found in the second pass. Any exception is logged and rethrown as
		/// OpennessAccessException.
		/// </summary>
		public IReadOnlyList<IPlc> GetPlcs()
		{
			List<Plc> list = new List<Plc>();
			try
			{
				List<Device> allDevices = GetAllDevices();
				foreach (Device device in allDevices)
				{
					foreach (DeviceItem plcItem in device.DeviceItems.Where((DeviceItem e) => e.Classification == DeviceItemClassifications.CPU))
					{
						// Only CPUs found in the first pass are logged. Their Parent is the device
						// itself.
						_log.Info("Found plc " + plcItem.Name + " with parent name " + (plcItem.Parent as Device).Name);
						list.Add(new Plc(plcItem));
					}
					foreach (DeviceItem deviceItem in device.DeviceItems.Where((DeviceItem e) => e.Classification != DeviceItemClassifications.CPU))
					{
						foreach (DeviceItem plcItem in deviceItem.DeviceItems.Where((DeviceItem e) => e.Classification == DeviceItemClassifications.CPU))
						{
							list.Add(new Plc(plcItem));
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting plcs :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			return list.AsReadOnly();
		}

		/// <summary>
		/// Applies IsHmiTarget at the same two depths as GetPlcs. Unlike GetPlcs, the second pass
		/// visits the children of every first-level item, including items already matched in the
		/// first pass.
		/// </summary>
		public IReadOnlyList<IHmi> GetHmis()
		{
			List<Hmi> list = new List<Hmi>();
			try
			{
				List<Device> allDevices = GetAllDevices();
				foreach (Device device in allDevices)
				{
					foreach (DeviceItem hmiItem in device.DeviceItems)
					{
						if (IsHmiTarget(hmiItem))
						{
							_log.Info("Found hmi " + hmiItem.Name + " with parent name " + (hmiItem.Parent as Device).Name);
							list.Add(new Hmi(hmiItem));
						}
					}
					foreach (DeviceItem deviceItem in device.DeviceItems)
					{
						foreach (DeviceItem item in deviceItem.DeviceItems)
						{
							if (IsHmiTarget(item))
							{
								list.Add(new Hmi(item));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting HMIs :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			return list.AsReadOnly();
		}

		/// <summary>
		/// Wraps every test case of the application test group. When the project has no test suite
		/// service, the result is an empty list. The list of compositions only ever holds that one
		/// group.
		/// </summary>
		public IReadOnlyList<IApplicationTest> GetApplicationTests()
		{
			List<ApplicationTest> list = new List<ApplicationTest>();
			try
			{
				Siemens.Engineering.TestSuite.TestSuiteService service = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();
				if (service != null)
				{
					List<Siemens.Engineering.TestSuite.ApplicationTest.TestCaseComposition> testCaseCompositions = new List<Siemens.Engineering.TestSuite.ApplicationTest.TestCaseComposition>();
					testCaseCompositions.Add(service.ApplicationTestGroup.TestCases);
					foreach (Siemens.Engineering.TestSuite.ApplicationTest.TestCaseComposition item in testCaseCompositions)
					{
						foreach (Siemens.Engineering.TestSuite.ApplicationTest.TestCase testCase in item)
						{
							list.Add(new ApplicationTest(testCase));
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting application tests :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			// The List of concrete wrappers is returned directly as the read-only interface list,
			// not through AsReadOnly as in GetPlcs and GetHmis.
			return list;
		}

		public IReadOnlyList<ISystemTest> GetSystemTests()
		{
			List<SystemTest> list = new List<SystemTest>();
			try
			{
				Siemens.Engineering.TestSuite.TestSuiteService service = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();
				// Without the test suite service the result is an empty list, as for application tests.
				if (service != null)
				{
					foreach (Siemens.Engineering.TestSuite.SystemTest.SystemTestCase testCase in service.SystemTestGroup.TestCases)
					{
						list.Add(new SystemTest(testCase));
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting system tests :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			return list;
		}

		/// <summary>
		/// Wraps every rule set of the style guide group, following the same pattern and the same
		/// empty-list result as GetApplicationTests.
		/// </summary>
		public IReadOnlyList<IRuleSet> GetRuleSets()
		{
			List<RuleSet> list = new List<RuleSet>();
			try
			{
				Siemens.Engineering.TestSuite.TestSuiteService service = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();
				if (service != null)
				{
					List<Siemens.Engineering.TestSuite.StyleGuide.RuleSetComposition> ruleSetCompositions = new List<Siemens.Engineering.TestSuite.StyleGuide.RuleSetComposition>();
					ruleSetCompositions.Add(service.StyleGuideGroup.RuleSets);
					foreach (Siemens.Engineering.TestSuite.StyleGuide.RuleSetComposition item in ruleSetCompositions)
					{
						foreach (Siemens.Engineering.TestSuite.StyleGuide.RuleSet ruleSet in item)
						{
							list.Add(new RuleSet(ruleSet));
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting RuleSets :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
			return list;
		}

		/// <summary>
		/// Wraps the project library. Only engineering failures are translated into
		/// OpennessAccessException.
		/// </summary>
		public IProjectLibrary GetProjectLibrary()
		{
			try
			{
				return new ProjectLibrary(_tiaProject.ProjectLibrary);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Uses only top-level devices in _tiaProject.Devices, not device groups. PLC names are
		/// taken from the PLC software name and HMI names from the device name. Generation runs
		/// only when at least one of each exists, and it generates tagged objects only and then
		/// compiles.
		/// </summary>
		public void SiVArcFunctionGenerate()
		{
			try
			{
				List<string> plcNames = new List<string>();
				List<string> hmiNames = new List<string>();
				_log.Info("Start SiVArc generation");
				foreach (Device device in _tiaProject.Devices)
				{
					// GetPlcSoftware and GetHmiTarget each inspect only the first item with a
					// SoftwareContainer, so a device contributes at most one name to each list.
					PlcSoftware plcSoftware = GetPlcSoftware(device);
					if (plcSoftware != null)
					{
						plcNames.Add(plcSoftware.Name);
					}
					if (GetHmiTarget(device) != null)
					{
						hmiNames.Add(device.Name);
					}
				}
				if (hmiNames.Count > 0 && plcNames.Count > 0)
				{
					Sivarc sivarc = _tiaProject?.GetService<Sivarc>();
					if (sivarc != null)
					{
						_log.Info("HMI's: " + string.Join(", ", hmiNames));
						_log.Info("PLC's: " + string.Join(", ", plcNames));
						sivarc.Generate(hmiNames, plcNames, GenerationOptions.GenerateTaggedOnly | GenerationOptions.ExecuteCompilation);
					}
					else
					{
						// A missing SiVArc service is logged as an error and the method returns
						// normally.
						_log.Error("SiVArc is not available");
					}
				}
				else
				{
					_log.Warn("Warning: SiVArc generate failed, No HMI or PLC Devices are available");
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error("Error SiVArc generation :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// NotSupportedException does not match the catch filter, so it always reaches the caller
		/// unchanged and the catch block never runs.
		/// </summary>
		public void SetVirtualPlcSupport(bool value)
		{
			try
			{
				throw new NotSupportedException("The method is not supported in this API version.");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error(ex.Message ?? "");
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Resolves the secret first. The environment variable is read only when secret is empty,
		/// and secret is used only when no variable name is given. With both given, the secret
		/// stays null and the import still runs with it.
		/// </summary>
		public ReturnCode ImportUmacUmcConfig(string importFilePath, string secret = null, string secretEnvValueName = null)
		{
			ReturnCode returnCode = ReturnCode.Error;
			try
			{
				string effectiveSecret = null;
				if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
				{
					_log.Info("Read secret from environment variable: " + secretEnvValueName);
					string environmentVariable = Environment.GetEnvironmentVariable(secretEnvValueName);
					if (string.IsNullOrEmpty(environmentVariable))
					{
						_log.Error("No value found in " + secretEnvValueName);
					}
					else
					{
						effectiveSecret = environmentVariable;
					}
				}
				// When the environment variable supplied a value, this branch cannot apply,
				// because it requires an empty variable name.
				if (!string.IsNullOrEmpty(secret) && string.IsNullOrEmpty(secretEnvValueName))
				{
					_log.Info("Set secret...");
					effectiveSecret = secret;
				}
				if (string.IsNullOrWhiteSpace(importFilePath))
				{
					throw new ArgumentNullException("importFilePath");
				}
				if (!File.Exists(importFilePath))
				{
					throw new FileNotFoundException(null, importFilePath);
				}
				UmacConfigurator umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
				UmcServerConfigurator serverConfigurator = _tiaProject.GetService<UmcServerConfigurator>();
				// If either service is missing, nothing is imported and the result stays
				// Error.
				if (umacConfigurator != null && serverConfigurator != null)
				{
					// The helper receives both services and the project. Success is set only after
					// Import returns without an exception.
					UmcUmacHelper umcUmacHelper = new UmcUmacHelper(umacConfigurator, serverConfigurator, _tiaProject);
					umcUmacHelper.Import(importFilePath, effectiveSecret);
					returnCode = ReturnCode.Success;
				}
			}
			catch (Exception ex)
			{
				// Every exception, including the argument and file checks above, is turned into
				// ReturnCode.Error. This method never throws.
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				returnCode = ReturnCode.Error;
			}
			return returnCode;
		}

		/// <summary>
		/// Does nothing when either UMAC service is missing. Otherwise it creates the target folder
		/// if needed, removes any existing file and exports the configuration to it.
		/// </summary>
		public void ExportUmacUmcConfig(string exportFilePath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(exportFilePath))
				{
					throw new ArgumentNullException("exportFilePath");
				}
				UmacConfigurator umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
				UmcServerConfigurator serverConfigurator = _tiaProject.GetService<UmcServerConfigurator>();
				if (umacConfigurator != null && serverConfigurator != null)
				{
					UmcUmacHelper umcUmacHelper = new UmcUmacHelper(umacConfigurator, serverConfigurator, _tiaProject);
					// Path.GetDirectoryName returns null for a root path, which raises
					// InvalidOperationException here. That exception and the argument exception
					// above are outside the catch filter and propagate unwrapped.
					Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());
					if (File.Exists(exportFilePath))
					{
						File.Delete(exportFilePath);
					}
					umcUmacHelper.Export(exportFilePath);
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// Resolves the secret with the same rules as ImportUmacUmcConfig, but a missing secret
		/// fails the call instead of proceeding. The result is whatever CryptoHelper.EncryptConfig
		/// returns for the file and the secret.
		/// </summary>
		public string EncryptUmacUmcConfig(string umacConfigPath, string secret, string secretEnvValueName)
		{
			string result = null;
			try
			{
				string effectiveSecret = null;
				if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
				{
					_log.Info("Read secret from environment variable: " + secretEnvValueName);
					string environmentVariable = Environment.GetEnvironmentVariable(secretEnvValueName);
					if (string.IsNullOrEmpty(environmentVariable))
					{
						_log.Error("No value found in " + secretEnvValueName);
					}
					else
					{
						effectiveSecret = environmentVariable;
					}
				}
				if (!string.IsNullOrEmpty(secret) && string.IsNullOrEmpty(secretEnvValueName))
				{
					_log.Info("Set secret...");
					effectiveSecret = secret;
				}
				// The secret is checked before the path, so a missing secret is reported even when
				// the path is also empty or points nowhere.
				if (effectiveSecret == null)
				{
					OpennessAccessException ex = new OpennessAccessException("No secret provided");
					_log.Error("", ex);
					throw ex;
				}
				// The ArgumentNullException and FileNotFoundException from these checks are not
				// matched by the catch filter and reach the caller as thrown.
				if (string.IsNullOrWhiteSpace(umacConfigPath))
				{
					throw new ArgumentNullException("umacConfigPath");
				}
				if (!File.Exists(umacConfigPath))
				{
					throw new FileNotFoundException(null, umacConfigPath);
				}
				result = CryptoHelper.EncryptConfig(umacConfigPath, effectiveSecret);
				_log.Info("Encryption done");
			}
			catch (Exception engineeringException) when (engineeringException is EngineeringException || engineeringException is NonRecoverableException)
			{
				OpennessAccessException accessException = new OpennessAccessException(engineeringException.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
			return result;
		}

		/// <summary>
		/// Both password policy methods always throw NotSupportedException in this wrapper.
		/// </summary>
		public void ExportPasswordPolicy(string exportFilePath)
		{
			throw new NotSupportedException("The method is not supported in this API version.");
		}

		public void ImportPasswordPolicy(string importFilePath)
		{
			throw new NotSupportedException("The method is not supported in this API version.");
		}

		/// <summary>
		/// Returns top-level devices first, then the devices of every nested user group, then
		/// ungrouped devices. Groups are visited depth-first through an explicit stack, so the last
		/// group pushed is read first: with top-level groups A then B, B and B's subgroups come
		/// before A.
		/// </summary>
		private List<Device> GetAllDevices()
		{
			List<Device> list = new List<Device>();
			list.AddRange(_tiaProject.Devices);
			Stack<DeviceUserGroup> stack = new Stack<DeviceUserGroup>();
			foreach (DeviceUserGroup deviceGroup in _tiaProject.DeviceGroups)
			{
				stack.Push(deviceGroup);
			}
			while (stack.Any())
			{
				DeviceUserGroup deviceUserGroup = stack.Pop();
				list.AddRange(deviceUserGroup.Devices);
				foreach (DeviceUserGroup group in deviceUserGroup.Groups)
				{
					stack.Push(group);
				}
			}
			// The ungrouped devices group is not reached through DeviceGroups, so its devices are
			// appended separately at the end.
			list.AddRange(_tiaProject.UngroupedDevicesGroup.Devices);
			return list;
		}

		/// <summary>
		/// An item counts as an HMI when its SoftwareContainer holds either HmiSoftware from the
		/// HmiUnified namespace or a classic HmiTarget. An item without a SoftwareContainer is
		/// never an HMI.
		/// </summary>
		private bool IsHmiTarget(DeviceItem deviceItem)
		{
			SoftwareContainer service = deviceItem.GetService<SoftwareContainer>();
			if (service != null)
			{
				Software software = service.Software;
				if (software is HmiSoftware)
				{
					return true;
				}
				if (software is Siemens.Engineering.Hmi.HmiTarget)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the software of the first item that has a SoftwareContainer, cast to HmiTarget.
		/// It returns null when that software is of another kind, and later items are not examined.
		/// </summary>
		private Siemens.Engineering.Hmi.HmiTarget GetHmiTarget(Device device)
		{
			foreach (DeviceItem deviceItem in device.DeviceItems)
			{
				SoftwareContainer service = deviceItem.GetService<SoftwareContainer>();
				if (service != null)
				{
					return service.Software as Siemens.Engineering.Hmi.HmiTarget;
				}
			}
			return null;
		}

		/// <summary>
		/// Same search as GetHmiTarget, but the first container's software is cast to PlcSoftware.
		/// </summary>
		private PlcSoftware GetPlcSoftware(Device device)
		{
			foreach (DeviceItem deviceItem in device.DeviceItems)
			{
				SoftwareContainer service = deviceItem.GetService<SoftwareContainer>();
				if (service != null)
				{
					return service.Software as PlcSoftware;
				}
			}
			return null;
		}

		/// <summary>
		/// Recurses up the Parent chain until it meets a TiaPortal. It returns null if the chain
		/// ends first.
		/// </summary>
		private Siemens.Engineering.TiaPortal GetParentPortal(IEngineeringObject obj)
		{
			if (obj.Parent == null)
			{
				return null;
			}
			if (obj.Parent is Siemens.Engineering.TiaPortal result)
			{
				return result;
			}
			return GetParentPortal(obj.Parent);
		}

		/// <summary>
		/// Reads the project folder before closing, because the path comes from the still-open
		/// project. It then closes the project, deletes the folder with all its contents and marks
		/// this wrapper disposed.
		/// </summary>
		public void Delete()
		{
			try
			{
				DirectoryInfo directoryInfo = null;
				if (_tiaSession != null)
				{
					// With a session, the folder is taken from the session's project rather than
					// from _tiaProject.
					directoryInfo = _tiaSession.Project.Path.Directory;
					_tiaSession.Close();
				}
				else
				{
					directoryInfo = _tiaProject.Path.Directory;
					((Siemens.Engineering.Project)_tiaProject).Close();
				}
				directoryInfo?.Delete(recursive: true);
				Dispose();
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error(ex.Message ?? "");
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// A second call while a transaction is open only logs a warning and keeps the existing
		/// transaction. Empty texts are replaced by defaults. Exclusive access is requested from
		/// the owning portal first, because the transaction is created from it for this project.
		/// </summary>
		public void StartTransaction(string undoText, string dialogText)
		{
			if (_exclusiveAccess != null && _transaction != null)
			{
				_log.Warn("The project is already in transaction");
				return;
			}
			if (string.IsNullOrEmpty(undoText))
			{
				undoText = "TiaScriptingUndo";
			}
			if (string.IsNullOrEmpty(dialogText))
			{
				dialogText = "TiaScriptingAccess";
			}
			Siemens.Engineering.TiaPortal parentPortal = GetParentPortal(_tiaProject);
			try
			{
				_exclusiveAccess = parentPortal.ExclusiveAccess(dialogText);
				_transaction = _exclusiveAccess.Transaction(_tiaProject, undoText);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				// Exclusive access taken for a transaction that could not be created is released.
				_exclusiveAccess?.Dispose();
				_exclusiveAccess = null;
				OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", accessException);
				throw accessException;
			}
		}

		/// <summary>
		/// With rollback false, the default of the optional parameter, CommitOnDispose is called so
		/// the changes are kept when the transaction is disposed. With rollback true, the
		/// transaction is disposed without that call.
		/// </summary>
		public void EndTransaction([Optional] bool rollback)
		{
			if (_exclusiveAccess != null && _transaction != null)
			{
				GetParentPortal(_tiaProject);
				try
				{
					if (!rollback)
					{
						_transaction.CommitOnDispose();
					}
					// The transaction is disposed before the exclusive access that created it;
					// the access is released and both fields are cleared even if that fails.
					try
					{
						_transaction.Dispose();
					}
					finally
					{
						_exclusiveAccess.Dispose();
						_transaction = null;
						_exclusiveAccess = null;
					}
				}
				catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
				{
					OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
					_log.Error("", accessException);
					throw accessException;
				}
			}
			else
			{
				_log.Warn("The project is not in transaction");
			}
		}

		/// <summary>
		/// Changes the text shown for the exclusive access while a transaction is open. An empty
		/// text leaves the current text unchanged and only logs a warning.
		/// </summary>
		public void UpdateTransaction(string dialogText)
		{
			if (_exclusiveAccess != null && _transaction != null)
			{
				try
				{
					if (!string.IsNullOrEmpty(dialogText))
					{
						_exclusiveAccess.Text = dialogText;
					}
					else
					{
						_log.Warn("The project is not in transaction");
					}
				}
				catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
				{
					OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
					_log.Error("", accessException);
					throw accessException;
				}
			}
			else
			{
				_log.Warn("The project is not in transaction");
			}
		}

		/// <summary>
		/// Sets _disposed on the first call, and later calls find it already set. The disposing
		/// argument is not read.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_disposed = true;
			}
		}

		/// <summary>
		/// GC.SuppressFinalize stops the finalizer from running after an explicit Dispose, which
		/// Delete also calls.
		/// </summary>
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs only if Dispose was never called, and it does no more than set the flag.
		/// </summary>
		~Project()
		{
			Dispose(disposing: false);
		}
	}
}
