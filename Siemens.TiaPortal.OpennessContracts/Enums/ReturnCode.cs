namespace Siemens.TiaPortal.OpennessContracts.Enums
{
	/// <summary>
	/// Use this enum to return an exit code from your application.
	/// This will hint the caller (for example in a CI/CD environment) wheter your script was successful or something went wrong.
	/// Feel free to add more use cases here.
	/// </summary>
	public enum ReturnCode
	{
		/// <summary>
		/// Gaps of 10 leave room for more codes. 0 is success for the process exit code.
		/// </summary>
		Success = 0,
		Warning = 10,
		Error = 20,
	}
}
