namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	/// <summary>
	/// Specifies the RegistryKeyBase to use.
	/// </summary>
	public enum RegistryBase
	{
		/// <summary>
		/// HKEY_CURRENT_USER
		/// </summary>
		HKCU,

		/// <summary>
		/// HKEY_LOCAL_MACHINE
		/// </summary>
		HKLM,

		/// <summary>
		/// HKEY_USERS
		/// </summary>
		HKU
	}
}
