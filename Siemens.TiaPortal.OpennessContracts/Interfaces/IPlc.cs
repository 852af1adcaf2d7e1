namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
	using System.Collections.Generic;
	using Base;

	public interface IPlc : IBaseScripting, IGetProperties
	{
		/// <summary>
		/// Returns the name of the plc as shown by the GUI in the project tree.
		/// </summary>
		/// <returns>The name of the plc.</returns>
		string GetName();

		/// <summary>
		/// Opens the device editor for this PLC in the portal UI.
		/// </summary>
		void OpenDeviceEditor();

		/// <summary>
		/// Returns the name of the online state.
		/// </summary>
		/// <returns></returns>
		string GetOnlineState();

		void GoOffline();

		/// <summary>
		/// The mode, interface and address mean the same here as for Download. Returns the
		/// resulting online state as text.
		/// </summary>
		string GoOnline(string mode, string pcInterface, string ipAddress);

		/// <summary>
		/// Initiates the download of the plc's program blocksand configuration data to the remote PLC.
		/// The method returns after the download has completed.
		/// </summary>
		/// <param name="pcInterface">The name of the PC network interface card (valid in transfer mode TransferMode.PgPc) or of TIM module (valid in transfer modes TransferMode.PgPc and TransferMode.PgOverTim) that shall be used to access the downloaded device.</param>
		/// <param name="mode">The transfer mode used to perform the download.</param>
		/// <param name="ipAddress">The IP address of the destination PLC.</param>
		string Download(string mode, string pcInterface, string ipAddress);

		/// <summary>
		/// Writes the download to a directory and returns the result as text.
		/// </summary>
		string DownloadToMemoryCard(string downloadDirectoryPath);

		/// <summary>
		/// Compares the offline device configuration with the online configuration of the remote PLC.
		/// </summary>
		/// <returns></returns>
		bool CompareToOnline();

		/// <summary>
		/// Returns whether updating the module description succeeded.
		/// </summary>
		bool UpdateModuleDescription();

		bool CompileHardware();

		/// <summary>
		/// Compiles the hardware and the software resources of the PLC.
		/// Does not throw exceptions, returns result instead.
		/// </summary>
		/// <returns>True, if the software was compiled without errors.</returns>
		bool CompileSoftware();

		/// <summary>
		/// folderPath limits the query to one block folder. The Get methods with a folderPath take
		/// it in the same way.
		/// </summary>
		IReadOnlyList<IPlcTagTable> GetPlcTagTables(string folderPath);

		IReadOnlyList<IProgramBlock> GetProgramBlocks(string folderPath);

		/// <summary>
		/// Returns all system block objects of the plc.
		/// </summary>
		/// <returns>A collection of <see cref="ISystemBlock"/> objects.</returns>
		IReadOnlyList<ISystemBlock> GetSystemBlocks();

		IReadOnlyList<IUserDataType> GetUserDataTypes(string folderPath);

		IReadOnlyList<IWatchTable> GetPlcWatchTables(string folderPath);

		/// <summary>
		/// Retrieve a forcetable instance of a plc and all its folders.
		/// </summary>
		/// <returns>The force table instance containing programm blocks, but not data blocks.</returns>
		IReadOnlyList<IForceTable> GetPlcForceTables();

		IReadOnlyList<ITechnologyObject> GetTechnologyObjects(string folderPath);

		IReadOnlyList<IExternalSource> GetExternalSources(string folderPath);

		/// <summary>
		/// Returns all software units of a plc.
		/// </summary>
		/// <returns></returns>
		IReadOnlyList<ISoftwareUnit> GetSoftwareUnits();

		/// <summary>
		/// Access to the F settings that SafetyAdministrationConfiguration describes.
		/// </summary>
		ISafetyAdministration GetSafetyAdministration();

		void UpgradeHardware(bool fullUpgrade);

		/// <summary>
		/// Each Import method reads files of its kind from importRootDirectory. Blocks usually
		/// depend on types and tags, so the order of calls can matter.
		/// </summary>
		void ImportBlocks(string importRootDirectory);

		void ImportPlcTags(string importRootDirectory);

		void ImportDataTypes(string importRootDirectory);

		void ImportTechnologyObjects(string importRootDirectory);

		void ImportWatchTables(string importRootDirectory);

		void ImportSoftwareUnits(string importRootDirectory);

		/// <summary>
		/// Writes the safety printout to fullOutputPath and returns whether this succeeded.
		/// </summary>
		bool SafetyPrint(string fullOutputPath);
	}
}
